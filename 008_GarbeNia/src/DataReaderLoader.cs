/*
 * Copies every result set of a data reader into a DataSet, one new DataTable per result set, with
 * columns named and typed from the reader's fields and one row per record; the reader must sit on
 * its first result when LoadDataSet is called.
 */
using System;
using System.Data;
using System.Data.Common;

internal class DataReaderLoader
{
    public static void LoadDataSet(DbDataReader reader, DataSet dataSet)
    {
        DataTable table = new DataTable();
        dataSet.Tables.Add(table);
        LoadDataTable(reader, table);
        // Each further result set gets its own table, added to the DataSet before it is filled.
        while (reader.NextResult())
        {
            DataTable nextTable = new DataTable();
            dataSet.Tables.Add(nextTable);
            LoadDataTable(reader, nextTable);
        }
    }
    public static void LoadDataTable(DbDataReader reader, DataTable table)
    {
        Type fieldType = default(Type);
        int fieldCount = reader.FieldCount;
        for (int index = 0; index < fieldCount; index++)
        {
            string name = reader.GetName(index);
            fieldType = reader.GetFieldType(index);
            table.Columns.Add(new DataColumn(name, fieldType));
        }
        while (reader.Read())
        {
            object[] values = new object[fieldCount];
            reader.GetValues(values);
            table.Rows.Add(values);
        }
    }
}
