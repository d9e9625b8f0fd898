using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Reflection;


namespace GarbeNia
{
    public partial class BulkOperation
    {


        #region Synchronize


        #region BulkSynchronize

        /// <summary>
        /// Bulk delete/insert/update entities which has had its property IsDeleted value changed.
        /// </summary>
        /// <param name="source">Entities to be deleted/inserted/updated.</param>
        public void BulkSynchronize<T>(IEnumerable<T> source)
        {
            // A T that does not implement ISoftDelete returns here without touching the database
            // and without raising an error.
            if (!typeof(ISoftDelete).IsAssignableFrom(typeof(T)))
                return;

            var list = source.Cast<ISoftDelete>();

            // The queries are deferred. Each is evaluated once by Any and again when the delete
            // or the insert enumerates it.
            var listAdded = list.Where(q => q.IsDeleted == false);
            var listDeleted = list.Where(q => q.IsDeleted);

            // As in the DataTable overload, items with IsDeleted true are deleted by Id first.
            if (listDeleted.Any())
                BulkDelete(listDeleted, c => c.Name == "Id");

            // Items with IsDeleted false are inserted with every column except Id.
            if (listAdded.Any())
                BulkInsert(listAdded, options => options.ColumnInputExpression = c => c.Name != "Id", default(Action<BulkOptions<ISoftDelete>>));

        }


        /// <summary>
        /// Bulk delete/insert/update entities which has had its property IsDeleted value changed.
        /// </summary>
        /// <param name="array">Entities to be deleted/inserted/updated.</param>
        public void BulkSynchronize(Array array)
        {
            Array.ForEach(array.Cast<object>().ToArray(), q => BulkSynchronize(q));
        }


        #endregion


        #region BulkSynchronize DataTable


        /// <summary>
        /// Bulk delete/insert/update entities which has had its property IsDeleted value changed.
        /// </summary>
        /// <param name="dataTable">DataTable to be deleted/inserted/updated.</param>
        public void BulkSynchronize(DataTable dataTable)
        {
            // Field<bool> throws if IsDeleted is missing or holds DBNull, so every row needs a
            // non-null IsDeleted value.
            var queryAdded = from dataRow in dataTable.AsEnumerable()
                             where dataRow.Field<bool>("IsDeleted") == false
                             select dataRow;

            var queryDeleted = from dataRow in dataTable.AsEnumerable()
                               where dataRow.Field<bool>("IsDeleted")
                               select dataRow;

            // Id is the key for the delete and is left out of the input columns for the insert.
            Func<Column, bool> columnPrimaryKeyExpression = c => c.Name == "Id";
            Func<Column, bool> columnInputExpression = c => c.Name != "Id";

            // CopyToDataTable throws on an empty sequence, so each step is guarded by Any. Deletes
            // run before inserts.
            if (queryDeleted.Any())
            {
                BulkDelete(queryDeleted.CopyToDataTable(), options => options.ColumnPrimaryKeyExpression = columnPrimaryKeyExpression);
            }

            if (queryAdded.Any())
            {
                BulkInsert(queryAdded.CopyToDataTable(), options => options.ColumnInputExpression = columnInputExpression);

            }


        }

      
        /// <summary>
        /// Bulk delete/insert/update entities which has had its property IsDeleted value changed.
        /// </summary>
        /// <param name="dataTable">DataTable to be deleted/inserted/updated.</param>
        public Task BulkSynchronizeAsync(DataTable dataTable)
        {
            return Task.Run(() => BulkSynchronize(dataTable));
        }


        #endregion


        #region BulkSynchronizeAsync

        /// <summary>
        /// Runs BulkSynchronize on the thread pool. The returned Task carries any exception it
        /// throws.
        /// </summary>
        public Task BulkSynchronizeAsync<T>(IEnumerable<T> source)
        {
            return Task.Run(() => BulkSynchronize(source));
        }


        public Task BulkSynchronizeAsync(Array source)
        {
            return Task.Run(() => BulkSynchronize(source));
        }

        #endregion



        #endregion


    }
}
