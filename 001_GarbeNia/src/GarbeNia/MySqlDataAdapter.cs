using System.Data;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>Fills tables from a reader, for providers whose own adapter is not used.</summary>
    internal static class MySqlDataAdapter
    {
        /// <summary>Adds one column per reader field, then one row per record.</summary>
        public static void Fill(DbDataReader reader, DataTable table)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                table.Columns.Add(new DataColumn(reader.GetName(i), reader.GetFieldType(i)));
            }

            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                table.Rows.Add(values);
            }
        }

        /// <summary>One table per result set.</summary>
        public static void Fill(DbDataReader reader, DataSet dataSet)
        {
            do
            {
                var table = new DataTable();
                dataSet.Tables.Add(table);
                Fill(reader, table);
            }
            while (reader.NextResult());
        }
    }
}
