using System.Data;
using System.Data.SqlClient;
using System.Collections.Concurrent;

/// <summary>A database command extensions.</summary>
internal static class CommandExtensions
{
    /// <summary>
    /// A SqlCommand extension method that gets the data set.
    /// </summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>The data set.</returns>
    public static DataSet FillDataSet(this SqlCommand @this)
    {
        // Each result set the command returns becomes its own table in the data set.
        var ds = new DataSet();
        using (var adapter = new SqlDataAdapter(@this))
        {
            // Fill opens the command's connection if it is closed and closes it again afterwards.
            // A connection that is already open is left open.
            adapter.Fill(ds);
        }

        return ds;
    }
}
