using System;
using System.Data.Common;
using System.Reflection;
using GarbeNia;

/// <summary>
/// Reaches the provider connection behind a profiler's wrapper (Glimpse, MiniProfiler,
/// HibernatingRhinos), and creates the connection of an operation that only has a connection
/// string, which is taken as a SQL Server one.
/// </summary>
internal static class ConnectionUnwrapper2
{
    /// <summary>The properties the profilers' wrappers expose their inner connection under.</summary>
    private static readonly string[] InnerConnectionProperties = { "InnerConnection", "WrappedConnection", "Inner", "UnderlyingConnection" };

    /// <summary>The connection a profiler wraps, unwrapped as deep as it goes; the connection itself when it is no wrapper.</summary>
    internal static DbConnection UnwrapConnection(DbConnection connection)
    {
        while (connection != null)
        {
            DbConnection inner = null;

            foreach (var name in InnerConnectionProperties)
            {
                var property = connection.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && typeof(DbConnection).IsAssignableFrom(property.PropertyType))
                {
                    inner = (DbConnection)property.GetValue(connection, null);
                    break;
                }
            }

            if (inner == null || inner == connection)
            {
                return connection;
            }

            connection = inner;
        }

        return null;
    }

    /// <summary>A new SQL Server connection, for an operation that has only a connection string.</summary>
    internal static DbConnection CreateConnection()
    {
        return new System.Data.SqlClient.SqlConnection();
    }

    /// <summary>A new connection of the operation's SQL Server client, on its connection string.</summary>
    internal static DbConnection CreateConnection(BulkOperation operation)
    {
        var assembly = AssemblyResolver.GetSqlClientAssembly(operation);
        var type = assembly.GetType("Microsoft.Data.SqlClient.SqlConnection") ?? assembly.GetType("System.Data.SqlClient.SqlConnection");
        return (DbConnection)Activator.CreateInstance(type, operation.ConnectionString);
    }
}
