using System;
using System.Data.Common;
using System.Reflection;

/// <summary>
/// Reaches provider members of a command that DbCommand does not expose: the command a profiler
/// wraps, and the table-direct result set of SQL Server Compact.
/// </summary>
internal static class CommandCloner
{
    /// <summary>The provider command a profiling wrapper holds, or the command itself.</summary>
    internal static DbCommand GetInnerCommand(DbCommand command)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        foreach (var name in new[] { "InnerCommand", "WrappedCommand", "Command" })
        {
            var property = command.GetType().GetProperty(name, flags);
            if (property != null && typeof(DbCommand).IsAssignableFrom(property.PropertyType) && property.GetValue(command, null) is DbCommand inner && inner != command)
            {
                return GetInnerCommand(inner);
            }
        }

        return command;
    }

    /// <summary>Sets the index a table-direct command seeks on, when one is named.</summary>
    internal static void AddCommandTimeout(DbCommand command, string indexName)
    {
        if (!string.IsNullOrEmpty(indexName))
        {
            command.GetType().GetProperty("IndexName")?.SetValue(command, indexName, null);
        }
    }

    /// <summary>Opens the table-direct result set of the command with the given ResultSetOptions (1: updatable).</summary>
    internal static DbDataReader ExecuteReader(DbCommand command, int resultSetOptions)
    {
        var method = command.GetType().GetMethod("ExecuteResultSet", new[] { command.GetType().Assembly.GetType("System.Data.SqlServerCe.ResultSetOptions") });
        if (method == null)
        {
            throw new Exception("The command does not open a result set: " + command.GetType().FullName);
        }

        return (DbDataReader)method.Invoke(command, new[] { Enum.ToObject(method.GetParameters()[0].ParameterType, resultSetOptions) });
    }
}
