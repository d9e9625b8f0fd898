namespace GarbeNia
{
    using System;
    using System.Data;
    using System.Data.Common;

    public class MySqlDataAdapter
    {
        /// <summary>
        /// Adds one DataTable for the first result set and one more for each later set, in the
        /// reader's order.
        /// </summary>
        public static void Fill(DbDataReader reader, DataSet ds)
        {
            DataTable schemaTable = new DataTable();
            ds.Tables.Add(schemaTable);
            Fill(reader, schemaTable);
            while (reader.NextResult())
            {
                DataTable table = new DataTable();
                ds.Tables.Add(table);
                Fill(reader, table);
            }
        }

        /// <summary>
        /// Columns take the reader's names and field types; each row is copied in whole through
        /// GetValues. A repeated column name gets a number appended, as in "Id1".
        /// </summary>
        public static void Fill(DbDataReader reader, DataTable dt)
        {
            Type fieldType;
            int fieldCount = reader.FieldCount;
            for (int column = 0; column < fieldCount; column++)
            {
                string name = reader.GetName(column);
                string baseName = name;
                for (int suffix = 1; dt.Columns.Contains(name) && dt.Columns[name].ColumnName == name; suffix++)
                    name = baseName + suffix;
                fieldType = reader.GetFieldType(column);
                dt.Columns.Add(new DataColumn(name, fieldType));
            }
            while (reader.Read())
            {
                // A new array is needed for each row because Rows.Add takes its values from the
                // array.
                object[] values = new object[fieldCount];
                reader.GetValues(values);
                dt.Rows.Add(values);
            }
        }
    }
}
