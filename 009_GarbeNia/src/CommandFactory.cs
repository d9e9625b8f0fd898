using System;
using System.Data.Common;
using System.Reflection;

/// <summary>
/// Reaches provider command members the common DbCommand does not have: the command inside a
/// profiler's wrapper, and the SQL Server Compact table-direct members (IndexName,
/// ExecuteResultSet), by reflection so no reference to those providers is needed.
/// </summary>
internal static class CommandFactory
{
    /// <summary>Follows the wrapper's "Inner" command until the provider's own command.</summary>
    public static DbCommand UnwrapCommand(DbCommand command)
    {
        PropertyInfo inner = command.GetType().GetProperty("Inner");
        while (inner != null)
        {
            command = (DbCommand)inner.GetValue(command, null);
            inner = command.GetType().GetProperty("Inner");
        }

        return command;
    }

    public static void SetIndexName(DbCommand command, string indexName)
    {
        command.GetType().GetProperty("IndexName").SetValue(command, indexName, null);
    }

    /// <summary>Runs SqlCeCommand.ExecuteResultSet with the given ResultSetOptions flags.</summary>
    public static DbDataReader ExecuteResultSet(DbCommand command, int options)
    {
        MethodInfo method = command.GetType().GetMethod("ExecuteResultSet", new[] { command.GetType().Assembly.GetType("System.Data.SqlServerCe.ResultSetOptions") });
        object resultSetOptions = Enum.ToObject(method.GetParameters()[0].ParameterType, options);
        return (DbDataReader)method.Invoke(command, new[] { resultSetOptions });
    }
}
