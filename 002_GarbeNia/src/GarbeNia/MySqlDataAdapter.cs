/*
 * Copies result sets from a DbDataReader into DataTables. The DataSet overload adds one new table
 * per result set and moves between them with NextResult. The DataTable overload first creates one
 * column per field from its name and type, then adds one row per record read.
 */
using System;
using System.Data;
using System.Data.Common;

namespace GarbeNia
{
    public class MySqlDataAdapter
    {
        public static void Fill(DbDataReader reader, DataSet ds)
        {
            DataTable schemaTable = new DataTable();

            ds.Tables.Add(schemaTable);
            // The first result set is filled before the loop because NextResult advances past the
            // current one before returning.
            Fill(reader, schemaTable);

            while (reader.NextResult())
            {
                DataTable dt = new DataTable();
                ds.Tables.Add(dt);
                Fill(reader, dt);
            }
        }

        public static void Fill(DbDataReader reader, DataTable dt)
        {
            int fieldCount = reader.FieldCount;

            for (int i = 0; i < fieldCount; i++)
            {
                string colName = reader.GetName(i);
                Type colType = reader.GetFieldType(i);

                dt.Columns.Add(new DataColumn(colName, colType));
            }

            while (reader.Read())
            {
                var values = new object[fieldCount];
                reader.GetValues(values);

                dt.Rows.Add(values);
            }
        }
    }
}
