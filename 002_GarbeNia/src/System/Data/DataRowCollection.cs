/*
 * Holds a table's rows in a list and builds rows from value arrays. Add(params object[]) puts
 * value x into column x of Table, so the values must not outnumber the columns; missing trailing
 * values leave those columns unset.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Data
{
    public class DataRowCollection : IEnumerable
    {
        internal List<DataRow> Rows;
        public DataTable Table;

        public DataRowCollection(DataTable table)
        {
            Table = table;
            Rows = new List<DataRow>();
        }

        public DataRow this[int index] {
            get {
                return Rows[index];
            }
        }

        public int Count => Rows.Count;

        public IEnumerator GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        public void Add(DataRow dr)
        {
            Rows.Add(dr);
        }

        public void Add(params object[] values)
        {
            var dr = new DataRow(Table);
            for(var x=0; x < values.Length; x++) {
                dr[Table.Columns[x]] = values[x];
            }
            // The row is appended even when fewer values than columns were given.
            Add(dr);
        }
    }
}
