/*
 * Copies each result set of a data reader into a DataSet, one new DataTable per result set, in
 * reader order. ImportResults adds a table and fills it through ImportTable, then moves on with
 * NextResult; ImportTable builds the columns from the reader's schema before reading any rows.
 */
using System;

internal class DataReaderImporter
{
    public static void ImportResults(System.Data.Common.DbDataReader reader, System.Data.DataSet result)
    {
        System.Data.DataTable resultTable = new System.Data.DataTable();
        result.Tables.Add(resultTable);
        ImportTable(reader, resultTable);
        // The first result set is already current, so NextResult is called only after it has been
        // read.
        while (reader.NextResult())
        {
            System.Data.DataTable nextTable = new System.Data.DataTable();
            result.Tables.Add(nextTable);
            ImportTable(reader, nextTable);
        }
    }

    public static void ImportTable(System.Data.Common.DbDataReader reader, System.Data.DataTable result)
    {
        // Add the columns.
        int columns = reader.FieldCount;
        for (int columnIndex = 0; columnIndex < columns; columnIndex++)
        {
            string columnName = reader.GetName(columnIndex);
            Type columnType = reader.GetFieldType(columnIndex);
            result.Columns.Add(new System.Data.DataColumn(columnName, columnType));
        }

        // Add the rows.
        while (reader.Read())
        {
            // A new array is filled per row, with values in the same order as the columns added
            // above.
            object[] temp = new object[columns];
            reader.GetValues(temp);
            result.Rows.Add(temp);
        }
    }
}
