/*
 * Stores one row's values in a dictionary keyed by DataColumn objects, resolving each int, name or
 * column index through the owning table's Columns collection first. A column that was never
 * assigned has no entry, so reading it throws KeyNotFoundException, while assigning adds or
 * replaces the entry.
 */
using System.Collections.Generic;
using System.Data;

namespace System.Data
{
    public class DataRow
    {
        public DataRow(DataTable table)
        {
            Table = table;
        }

        private DataTable localTable;
        private readonly Dictionary<DataColumn, object> keyvalues = new Dictionary<DataColumn, object>();

        /// <summary>
        /// Nothing in this class sets it, so it keeps the default Added, the enum's zero value.
        /// </summary>
        public DataRowState RowState;


        public DataTable Table
        {
            get
            {
                return localTable;
            }
            set
            {
                localTable = value;
            }
        }

        public object this[int index]
        {
            get
            {
                // An index at or past the table's column count throws ArgumentOutOfRangeException
                // from the underlying list.
                return this.keyvalues[this.Table.Columns[index]];
            }
            set
            {
                this.keyvalues[this.Table.Columns[index]] = value;
            }
        }

        public object this[string name]
        {
            get
            {
                return this.keyvalues[this.Table.Columns[name]];
            }
            set
            {
                this.keyvalues[this.Table.Columns[name]] = value;
            }
        }

        public object this[DataColumn column]
        {
            get
            {
                return this.keyvalues[this.Table.Columns[column]];
            }
            set
            {
                this.keyvalues[this.Table.Columns[column]] = value;
            }
        }

        public void RejectChanges() { }
    }
}
