using System.Data.Common;

/// <summary>
/// Provides the connection used to execute command for the <see cref="GarbeNia.BulkOperation"/> on a profiled connection.
/// </summary>
internal static class OleDbConnectionWrapper
{
    #region Internal Methods

    /// <summary>
    /// Hands back the connection with its profiling wrapper removed, so provider-specific calls
    /// reach the real connection.
    /// </summary>
    public static DbConnection OpenConnection(DbConnection dbconnection)
    {
        return ConnectionBuilder.UnwrapProfiledConnection(dbconnection);
    }

    #endregion
}
