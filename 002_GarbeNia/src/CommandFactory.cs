/// <summary>Provider-specific command calls reached by reflection.</summary>
internal static class CommandFactory
{
    /// <summary>Returns the command a profiler wraps, or the command itself when it is not wrapped.</summary>
    internal static DbCommand GetProviderCommand(DbCommand command)
    {
        foreach (var name in new[] { "InnerCommand", "WrappedCommand" })
        {
            var property = command.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null && typeof(DbCommand).IsAssignableFrom(property.PropertyType))
                return (DbCommand)property.GetValue(command, null);
        }

        return command;
    }

    /// <summary>Makes a SQL Server Compact TableDirect command read the table through this index.</summary>
    internal static void SetIndexName(DbCommand command, ColumnOptions index)
    {
        command.GetType().GetProperty("IndexName").SetValue(command, index.Title, null);
    }

    /// <summary>Opens a SQL Server Compact result set with the given ResultSetOptions flags (1 = Updatable).</summary>
    internal static DbDataReader ExecuteResultSet(DbCommand command, int options)
    {
        var method = command.GetType().GetMethods().First(m => m.Name == "ExecuteResultSet" && m.GetParameters().Length == 1);
        var optionsValue = Enum.ToObject(method.GetParameters()[0].ParameterType, options);

        return (DbDataReader)method.Invoke(command, new[] { optionsValue });
    }
}
