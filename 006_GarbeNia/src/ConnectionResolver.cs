/*
 * Passes a connection to ConnectionFactory.UnwrapInnerConnection and returns whatever that call
 * gives back.
 */
using System.Data.Common;

internal static class ConnectionResolver
{
    public static DbConnection Resolve(DbConnection item)
    {
        return ConnectionFactory.UnwrapInnerConnection(item);
    }
}
