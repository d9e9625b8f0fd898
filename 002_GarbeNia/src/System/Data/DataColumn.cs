/*
 * Holds a column's name, value type, position and read-only flag as plain settable properties with
 * no checks. DataColumnCollection.Add sets Ordinal to the column's index when it is added, and
 * DataRow uses the column object itself as its dictionary key.
 */
namespace System.Data
{
    public class DataColumn
    {
        private string columnName;
        private Type dataType;
        private int ordinal;
        private bool readOnly;

        public DataColumn() { }

        public DataColumn(string name)
        {
            ColumnName = name;
        }

        /// <summary>
        /// The type is stored as given; DataRow neither converts nor checks assigned values against
        /// it.
        /// </summary>
        public DataColumn(string name, Type type)
        {
            ColumnName = name;
            DataType = type;
        }

        public string ColumnName {
            get {
                return this.columnName;
            }
            set {
                this.columnName = value;
            }
        }

        public Type DataType {
            get {
                return this.dataType;
            }
            set {
                this.dataType = value;
            }
        }

        public int Ordinal {
            get {
                return this.ordinal;
            }
            set {
                this.ordinal = value;
            }
        }

        public bool ReadOnly {
            get {
                return this.readOnly;
            }
            set {
                this.readOnly = value;
            }
        }
    }
}
