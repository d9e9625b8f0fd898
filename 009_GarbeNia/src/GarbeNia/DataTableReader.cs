using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    /// A class that holds the result of an DataTable.
    /// </summary>
    internal class DataTableReader : EnumerableReader <DataRow>
    {
        internal DataTable SourceTable;

        /// <summary>
        /// Initializes a new instance of the DataTableReader class.
        /// </summary>
        /// <param name="dataTable">
        /// The data table.
        /// </param>
        public DataTableReader(DataTable dataTable) {
            base.SourceObject = dataTable;
            this.SourceTable = dataTable;

            // The rows are copied once into a list so they can be reached by index.
            this.SourceList = CoreExtensions.AsEnumerableCore(dataTable).ToList();
            // No enumerator is set, so MoveNext, MoveLast and MoveAt use the list by index.
            this.Enumerator2 = null;

            this.ElementsPending = false;
            // TotalCount comes from the table and matches the list just built. HasItems is not set
            // here.
            this.TotalCount = dataTable.Rows.Count;
        }

        #region Accessor

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateAccessor(string name) {
            return this.CreateKeyAccessor(name);
        }

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="i">
        /// The column index.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateIndexAccessor(int i) {
            return new ColumnAccessor(i);
        }

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateKeyAccessor(string name) {
            return new ColumnAccessor(name);
        }

        /// <summary>
        /// Gets the accessor.
        /// </summary>
        /// <param name="hashColumn">
        /// The accessor.
        /// </param>
        /// <returns>
        /// Bulk Operation Accessor.
        /// </returns>
        public override Accessor CreateAccessor(MemberAccessor hashColumn) {
            return this.CreateKeyAccessor(hashColumn.ToString());
        }

        #endregion


        /// <summary>
        /// Export the data to a new data reader.
        /// </summary>
        /// <param name="accessors">
        /// The accessors.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token.
        /// </param>
        /// <returns>
        /// A data reader.
        /// </returns>
        public override IDataReader ToDataReader(IEnumerable <Accessor> accessors, CancellationToken
            cancellationToken) {
            // The token is assigned after the mapped reader is created, and is read later by
            // MoveNext.
            MappedDataReader reader = new MappedDataReader(this, accessors.ToList());

            base.CancellationToken = cancellationToken;
            return reader;
        }

        /// <summary>
        /// Gets the object.
        /// </summary>
        /// <param name="i">
        /// An Int32 specifying the index corresponding to the column in the result set.
        /// </param>
        /// <returns>
        /// Row.
        /// </returns>
        public override object GetItemAt(int i) {
            // Reads straight from the table's row collection, not from the copied list.
            return this.SourceTable.Rows[i];
        }

        #region Get Value

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="accessor">
        /// The accessor.
        /// </param>
        /// <returns>
        /// Bulk Operation Value.
        /// </returns>
        public override object GetValue(Accessor accessor) {
            if (accessor.IsComputed)
            {
                if (accessor is RootAccessor)
                {
                    return this.CurrentPosition;
                }
            }

            // Non-root virtual accessors also read from the current row.
            return accessor.GetValue(this.Current);
        }

        #endregion
    }
}
