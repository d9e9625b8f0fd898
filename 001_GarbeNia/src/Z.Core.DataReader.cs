using System.Data;
using System.Data.Common;

internal class ResultSetLoader
{
    /// <summary>
    /// Loads all result sets from a DbDataReader to a DataSet
    /// </summary>
    public static void LoadDataSet(DbDataReader source, DataSet target)
    {
        // do-while loads the current result set before calling NextResult, so the first set is
        // never skipped; one table is added per result set, even when a set has no rows.
        do
        {
            var dataTable = new DataTable();
            target.Tables.Add(dataTable);
            LoadDataTable(source, dataTable);
        }
        while (source.NextResult());
    }

    /// <summary>
    /// Loads a DataTable from a DbDataReader
    /// </summary>
    public static void LoadDataTable(DbDataReader source, DataTable target)
    {
        var fieldCount = source.FieldCount;
        for (var i = 0; i < fieldCount; i++)
            target.Columns.Add(new DataColumn(source.GetName(i), source.GetFieldType(i)));

        while (source.Read())
        {
            // A fresh array per row, because Rows.Add takes the values as the row's item array.
            var values = new object[fieldCount];
            source.GetValues(values);
            target.Rows.Add(values);
        }
    }
}
