using System.Data;
using System.Data.Common;

internal class DataReaderLoader
{
    #region Public methods
    
    /// <summary>
    /// This method reads the results in the data reader and loads the result sets
    /// into the .Net DataSet object.
    /// </summary>
    /// <param name="dataReader">The DbDataReader object. The data reader can contain multiple result sets.</param>
    /// <param name="dataSet">A DataSet where result sets are loaded from the data reader object.</param>
    public static void ReadAllResultSets(DbDataReader dataReader, DataSet dataSet)
    {
        var dataTable = new DataTable();
		
        // The first result set is read before calling NextResult, so the table list follows the
        // reader's result order, starting with the current set.
        ReadResultSetIntoTable(dataReader, dataTable);
        dataSet.Tables.Add(dataTable);
        while (dataReader.NextResult())
        {
            var newDataTable = new DataTable();
            dataSet.Tables.Add(newDataTable);
            ReadResultSetIntoTable(dataReader, newDataTable);
        }
    }

    /// <summary>
    /// This method reads the results in the data reader and loads the current result sets
    /// into the .Net DataTable object.
    /// </summary>
    /// <param name="dataReader">The DbDataReader object. The data reader can contain multiple result sets.</param>
    /// <param name="dataTable">A DataTable where result sets are loaded from the data reader object.</param>
    public static void ReadResultSetIntoTable(DbDataReader dataReader, DataTable dataTable)
    {
        // Columns are built from the reader's schema, so each column keeps the name and field type
        // the reader reports.
        System.Type type = null;
        var columns = dataReader.FieldCount;
        
		for (var columnIndex = 0; columnIndex < columns; columnIndex++)
        {
			var columnName = dataReader.GetName(columnIndex);
			type = dataReader.GetFieldType(columnIndex);
			dataTable.Columns.Add(new DataColumn(columnName, type));
        }

        while (dataReader.Read())
        {
			// A new array per row is needed because GetValues fills the array in place, and each
			// row must hold its own values.
			var dataRow = new object[columns];
            dataReader.GetValues(dataRow);
            dataTable.Rows.Add(dataRow);
        }
    }

    #endregion
}
