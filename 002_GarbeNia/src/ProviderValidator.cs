/*
 * Finds a connection's provider through a BulkOperation's detection and throws when it differs
 * from the one the caller expects. Only DbConnection instances can be checked; any other
 * IDbConnection throws.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class ProviderValidator
{
    internal static void EnsureProvider(IDbConnection connection, ProviderType provider)
    {
        if (GetProvider(connection) != provider)
        {
            throw new System.Exception("Oops! The specified provider doesn't match the connection provider.");
        }
    }

    internal static ProviderType GetProvider(IDbConnection connection)
    {
        var dbConnectionProvider = connection as DbConnection;

        if (dbConnectionProvider != null)
        {
            // This BulkOperation is used only to run DetectProvider against the connection.
            var bulkOperation = new BulkOperation(dbConnectionProvider);
            bulkOperation.DetectProvider();
            var provider = bulkOperation.Provider;

            return provider;
        }
        else
        {
            throw new System.Exception("Oops! The connection must inherit from `DbConnection`.");
        }

    }
}
