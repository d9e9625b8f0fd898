/*
 * Copies each result set of a data reader into in-memory tables. Each result set becomes a new
 * DataTable whose columns mirror the reader's field names and types, and whose rows hold each
 * record's raw values.
 */
using System.Data.Common;

using System.Data;

using System;

using Expression=System.Linq.Expressions.Expression;

internal class DataReaderLoader
{
    public static void FillDataSet(System.Data.Common.DbDataReader reader, System.Data.DataSet dataSet)
    {
        var firstTable = new System.Data.DataTable();
        FillDataTable(reader, firstTable);
        dataSet.Tables.Add(firstTable);
        // NextResult moves to the following result set, so tables are appended in the order the
        // reader returns them.
        while (reader.NextResult())
        {
            var nextTable = new System.Data.DataTable();
            dataSet.Tables.Add(nextTable);
            FillDataTable(reader, nextTable);
        }
    }

    public static void FillDataTable(System.Data.Common.DbDataReader reader, System.Data.DataTable table)
    {
        Type fieldType = default;
        var fieldCount = reader.FieldCount;
        for (var ordinal = 0; ordinal < fieldCount; ordinal++)
        {
            string columnName = reader.GetName(ordinal);
            var baseName = columnName;
            // Only an exact-case name match adds a numeric suffix, tried from 1 upward; two fields
            // named Id become Id and Id1.
            for (var suffix = 1; table.Columns.Contains(columnName) && table.Columns[columnName].ColumnName == columnName; suffix++)
                columnName = baseName + suffix;
            fieldType = reader.GetFieldType(ordinal);
            table.Columns.Add(new System.Data.DataColumn(columnName, fieldType));
        }

        while (reader.Read())
        {
            var values = new object[fieldCount];
            reader.GetValues(values);
            table.Rows.Add(values);
        }
    }
}
