/*
 * Reaches provider-specific command features through reflection and compiled expression trees.
 * UnwrapCommand peels wrapper commands down to the innermost one. The other two methods build a
 * delegate on first use that casts a DbCommand to the SqlCe command type and either sets its
 * IndexName or calls ExecuteResultSet, caching it for later calls. That cast fails for any other
 * command type, so the command passed must already be unwrapped.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;

internal static class DbCommandUnwrapper
{
    /// <summary>
    /// Compiled on the first SetIndexName call and reused afterwards; the property it sets was
    /// taken from that first command's runtime type.
    /// </summary>
    private static Action<DbCommand, string> SetBySystemDataSqlServerCeCommandIndexName;
    /// <summary>
    /// Takes the options as an int, which the delegate converts to the provider's enum, so no
    /// provider type appears in this signature.
    /// </summary>
    private static Func<DbCommand, int, DbDataReader> ExecuteResultSetBySystemDataSqlServerCeCommand;

    public static DbCommand UnwrapCommand(DbCommand command)
    {
        // Same precedence as the connection unwrapping: the InnerCommand chain comes first, and
        // the Inner chain is followed only when the outermost command lacks InnerCommand.
        var innerCommandPropertyInfo = command.GetType().GetPropertyCore("InnerCommand");
        if (innerCommandPropertyInfo != null)
            while (innerCommandPropertyInfo != null)
            {
                command = (DbCommand)innerCommandPropertyInfo.GetValue(command, null);
                innerCommandPropertyInfo = command.GetType().GetPropertyCore("InnerCommand");
            }
        else
        {
            innerCommandPropertyInfo = command.GetType().GetPropertyCore("Inner");
            while (innerCommandPropertyInfo != null)
            {
                command = (DbCommand)innerCommandPropertyInfo.GetValue(command, null);
                innerCommandPropertyInfo = command.GetType().GetPropertyCore("Inner");
            }
        }

        return command;
    }

    public static void SetIndexName(DbCommand command, string indexName)
    {
        if (SetBySystemDataSqlServerCeCommandIndexName == null)
        {
            var type = ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeCommand");

            // IndexName is looked up on the argument's runtime type, not on the type loaded above,
            // so the cast below needs the two to be compatible.
            PropertyInfo indexNameInfo = command.GetType().GetPropertyCore("IndexName");
            var commandParameter = Expression.Parameter(typeof(DbCommand));   // (DbCommand command)
            var converted = Expression.Convert(commandParameter, type);   // ((SqlCeCommand)command)
            var value = Expression.Parameter(typeof(string));  // (string indexName)
            var result = Expression.Assign(Expression.Property(converted, indexNameInfo), value); // ((SqlCeCommand)command).IndexName = indexName

            SetBySystemDataSqlServerCeCommandIndexName = Expression.Lambda<Action<DbCommand, string>>(result, commandParameter, value).Compile();
        }

        SetBySystemDataSqlServerCeCommandIndexName(command, indexName);
    }

    public static DbDataReader InvokeResultSet(DbCommand command, int resultSetOptions)
    {
        
        if (ExecuteResultSetBySystemDataSqlServerCeCommand == null)
        {
            var assembly = ProviderAssemblyLocator.GetSqlServerCeAssembly();
            var type = assembly.GetType("System.Data.SqlServerCe.SqlCeCommand");
            var resultSetType = assembly.GetType("System.Data.SqlServerCe.ResultSetOptions");

            // The method must take exactly one parameter of the loaded options enum type; as with
            // IndexName, it is found on the first command's runtime type.
            var methodInfo = command.GetType().GetMethodCore("ExecuteResultSet", new[] { resultSetType });
            var commandParameter = Expression.Parameter(typeof(DbCommand));   // (DbCommand command)
            var converted = Expression.Convert(commandParameter, type);   // ((SqlCeCommand)command)
            var resultSetValue = Expression.Parameter(typeof(int));
            // Converting an int to an enum keeps its number: an int 3 becomes the enum value whose
            // underlying number is 3, whether or not a named member has it.
            var resultSetConverted = Expression.Convert(resultSetValue, resultSetType);
            var result = Expression.Call(converted, methodInfo, resultSetConverted); // ((SqlCeCommand)command).ExecuteResultSet((ResultSetOptions)resultSetOption)

            ExecuteResultSetBySystemDataSqlServerCeCommand = Expression.Lambda<Func<DbCommand, int, DbDataReader>>(result, commandParameter, resultSetValue).Compile(); ;
        }

        // Returns the reader from ExecuteResultSet typed as DbDataReader; later calls skip every
        // lookup above.
        return ExecuteResultSetBySystemDataSqlServerCeCommand(command, resultSetOptions);
    }
}
