using System.Collections.Generic;
using System.Data;

namespace GarbeNia
{
    /// <summary>
    /// A class that holds the result of an List or Dictionary of Data Row
    /// </summary>
    internal class DataRowListReader : EnumerableReader <DataRow>
    {
        /// <summary>
        /// The enumerable.
        /// </summary>
        public IEnumerable <DataRow> SourceRows;

        /// <summary>Initializes a new instance of the DataRowListReader class. </summary>
        ///
        /// <param name="list">The list.</param>
        public DataRowListReader(IList <DataRow> list) {
            // Same setup as the list constructor of the base class, and also keeps the rows in
            // SourceRows.
            this.SourceRows = list;
            base.SourceObject = list;
            base.SourceList = list;

            this.ElementsPending = false;
            this.TotalCount = list.Count;
            this.HasItems = list.Count > 0;
        }

        /// <summary>Initializes a new instance of the DataRowListReader class. </summary>
        ///
        /// <param name="enumerable">The enumerable.</param>
        public DataRowListReader(IEnumerable <DataRow> enumerable) {
            // A sequence of rows is walked through its enumerator. TotalCount stays unknown, and
            // SetValue, MoveLast and MoveAt are unavailable because SourceList is not set.
            this.SourceRows = enumerable;
            base.SourceObject = enumerable;
            base.SourceEnumerable = enumerable;

            this.ElementsPending = true;
            this.Enumerator2 = enumerable.GetEnumerator();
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
            // A virtual RootAccessor returns the position. Everything else, virtual or not, is
            // read from the current DataRow.
            if (accessor.IsComputed)
            {
                if (accessor is RootAccessor)
                {
                    return this.CurrentPosition;
                }
            }

            return accessor.GetValue(this.Current);
        }

        #endregion
        #region Get Accessor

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
            // Rows are always read by column, so both index and name accessors are ColumnAccessor.
            return new ColumnAccessor(i);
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
        #endregion
    }
}
