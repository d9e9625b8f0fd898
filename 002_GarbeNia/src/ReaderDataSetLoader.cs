using System;
using System.Data;
using System.Data.Common;

/// <summary>
/// Tables are added to the data set in the order the reader returns its result sets, so table index
/// matches result-set index.
/// </summary>
internal class ReaderDataSetLoader
{
    #region -- Utils --

    /// <summary>Fills System.Data.DataSet with every result set of the DbDataReader.</summary>
    /// <param name="reader">The source of the results.</param>
    /// <param name="result">
    /// The data set that receives one new DataTable for each result set.
    /// </param>
    public static void LoadDataSet(DbDataReader reader, DataSet result)
    {
        var table = new DataTable();

        // The first table is added before the reader is checked, so even a reader whose current
        // result set has no columns or rows still yields one empty table.
        result.Tables.Add(table);
        ReadTable(reader, table);

        while (reader.NextResult())
        {
            var other = new DataTable();
            result.Tables.Add(other);

            ReadTable(reader, other);
        }
    }

    /// <summary>Fills System.Data.DataTable with the current result set of the DbDataReader.</summary>
    /// <param name="reader">The source of the results.</param>
    /// <param name="result">
    /// The data table that receives the columns and rows of the current result set.
    /// </param>
    public static void ReadTable(DbDataReader reader, DataTable result)
    {
        var fieldCount = reader.FieldCount;

        for (int i = 0; i < fieldCount; i++)
        {
            string columnName = reader.GetName(i);
            Type fieldType    = reader.GetFieldType(i);

            string baseName = columnName;
            for (int n = 1; result.Columns.Contains(columnName); n++)
                columnName = baseName + n;

            result.Columns.Add(new DataColumn(columnName, fieldType));
        }

        while (reader.Read())
        {
            // A fresh array per row is needed because GetValues fills it in place; database nulls
            // arrive as DBNull.Value.
            var values = new object[fieldCount];

            reader.GetValues(values);
            result.Rows.Add(values);
        }
    }

    #endregion
}
