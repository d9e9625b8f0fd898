/*
 * Executes a SqlCommand through a SqlDataAdapter and returns all its result sets in a new DataSet.
 */
using System.Data;
using System.Data.SqlClient;

internal static class DataSetExtensions
{
    public static DataSet ToDataSet(this SqlCommand @this)
    {
        var dataSet = new DataSet();

        using (SqlDataAdapter da = new SqlDataAdapter(@this))
            da.Fill(dataSet);

        return dataSet;
    }
}
