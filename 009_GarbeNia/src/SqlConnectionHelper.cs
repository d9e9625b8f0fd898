/*
 * WrapConnection only returns ConnectionUnwrapper.UnwrapHibernatingRhinos's result for the given
 * connection.
 */
using System.Data.Common;

internal static class SqlConnectionHelper
{
    public static DbConnection WrapConnection(DbConnection dbConnection)
    {
        return ConnectionUnwrapper.UnwrapHibernatingRhinos(dbConnection);
    }
}
