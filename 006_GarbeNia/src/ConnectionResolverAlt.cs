/*
 * Returns the result of ConnectionFactory.UnwrapAllConnections for the given connection, adding no
 * logic of its own.
 */
using System.Data.Common;

internal static class ConnectionResolverAlt
{
    public static DbConnection Resolve(DbConnection item)
    {
        return ConnectionFactory.UnwrapAllConnections(item);
    }
}
