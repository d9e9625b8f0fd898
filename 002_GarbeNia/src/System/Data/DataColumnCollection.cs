/*
 * Keeps a table's columns in insertion order and offers lookup by position, by name or by the
 * column object. Add stamps each column's Ordinal with its index at that moment; Remove leaves the
 * other columns' ordinals unchanged until UpdateOrdinal renumbers them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Data
{
    public class DataColumnCollection : IEnumerable
    {
        internal List<DataColumn> Columns;
        internal DataTable Table;

        internal DataColumnCollection(DataTable i)
        {
            Table = i;
            Columns = new List<DataColumn>();
        }

        public DataColumn this[int index] {
            get {
                return Columns[index];
            }
        }

        public DataColumn this[string name] {
            get {
                // First returns the earliest column with exactly that name and throws
                // InvalidOperationException when none matches, so call Contains first if the name
                // may be absent.
                return Columns.First(i => i.ColumnName == name);
            }
        }

        public DataColumn this[DataColumn column] {
            get {
                // Matches by reference, so this only confirms the column belongs to this
                // collection and throws InvalidOperationException if it does not.
                return Columns.First(i=>i == column );
            }
        }

        public int Count => Columns.Count;

        public IEnumerator GetEnumerator()
        {
            return Columns.GetEnumerator();
        }

        public bool Contains(string name)
        {
            return Columns.Any(i => i.ColumnName == name);
        }

        public void Add(DataColumn column)
        {
            column.Ordinal = Columns.Count;
            Columns.Add(column);
        }

        public void Add(string name)
        {
            Add(new DataColumn(name));
        }

        public void Add(string name, Type type)
        {
            Add(new DataColumn(name, type));
        }

        public void Remove(DataColumn column)
        {
            Columns.Remove(column);
        }

        public void UpdateOrdinal()
        {
            // Example: after removing B from A, B, C (ordinals 0, 1, 2), C still reads 2; this
            // loop sets it to 1.
            for (int y = 0; y < Columns.Count; y++)
            {
                var x = this[y];
                x.Ordinal = y;
            }
        }
    }
}
