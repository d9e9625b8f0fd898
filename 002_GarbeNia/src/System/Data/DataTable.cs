/*
 * Owns a table's column and row collections, which the constructor creates and binds back to this
 * table. Load builds columns from a reader's field names and then copies each record into a new
 * row; NewRow only creates a row, which the caller must add to Rows.
 */
using System.Collections.Generic;

namespace System.Data
{
    public class DataTable
    {
        private DataRowCollection rows;

        public DataRowCollection Rows
        {
            get
            {
                return rows;
            }
            set
            {
                rows = value;
            }
        }

        public DataTable()
        {
            Columns = new DataColumnCollection(this);
            Rows = new DataRowCollection(this);
        }

        public List<DataRow> GetManyChanges(DataRowState state)
        {
            throw new Exception("Oops! not supported yet");
        }

        public void Load(IDataReader reader)
        {
            // Each call appends one column per reader field, even if the table already has
            // columns.
            for (var x = 0; x < reader.FieldCount; x++)
            {
                string name = reader.GetName(x);
                Columns.Add(name);
            }

            // Reads until the current result set ends; it does not move on to another result set.
            while (reader.Read())
            {
                DataRow dr = NewRow();

                for (var x = 0; x < reader.FieldCount; x++)
                {
                    // Field x is written to the table's column x by position, not by name.
                    dr[x] = reader.GetValue(x);
                }

                Rows.Add(dr);
            }
        }

        private DataColumnCollection columns;

        public DataColumnCollection Columns
        {
            get
            {
                return columns;
            }
            set
            {
                columns = value;
            }
        }

        private string tableName;

        public string TableName
        {
            get
            {
                return tableName;
            }
            set
            {
                tableName = value;
            }
        }

        public List<DataRow> AsEnumerable()
        {
            // Returns the collection's own list, so adding or removing items here changes the
            // table's rows.
            return Rows.Rows;
        }

        public DataTable Clone()
        {
            return null;
        }

        public void ImportRow(DataRow dr)
        {

        }

        public DataRow[] Select(string s, string x)
        {
            return null;
        }

        public DataRow NewRow()
        {
            var dr = new DataRow(this);

            return dr;
        }
    }
}
