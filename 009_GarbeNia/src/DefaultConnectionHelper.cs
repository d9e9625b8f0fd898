/*
 * WrapConnection only returns ConnectionUnwrapper.UnwrapGlimpse's result for the given connection.
 */
using System.Data.Common;

internal static class DefaultConnectionHelper
{
    public static DbConnection WrapConnection(DbConnection dbConnection)
    {
        return ConnectionUnwrapper.UnwrapGlimpse(dbConnection);
    }
}
