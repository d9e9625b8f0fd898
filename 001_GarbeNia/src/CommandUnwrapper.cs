/*
 * Reaches through wrapper command objects to the provider's own DbCommand, and calls members
 * specific to SQL Server Compact on it without a compile-time reference to that assembly.
 * UnwrapCommand follows wrapper properties by reflection on every call. SetIndexName and
 * ExecuteResultSetFast each compile a typed expression-tree delegate on first use and keep it in a
 * static field, so later calls skip reflection. Both delegates cast to SqlCeCommand inside the
 * compiled code, so they need the unwrapped provider command.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Data.SqlTypes;
using System.Dynamic;
using GarbeNia;
using GarbeNia.Internal;
using Microsoft.EntityFrameworkCore;


internal class CommandUnwrapper
{
    /// <summary>
    /// Built lazily by SetIndexName and ExecuteResultSetFast respectively, and null until the first
    /// call of each.
    /// </summary>
    private static Action<DbCommand, string> setIndexNameAction;
    private static Func<DbCommand, int, DbDataReader> executeResultSetFunc;

    /// <summary>
    /// Chooses the property name once, from the outermost type: InnerCommand if present, otherwise
    /// Inner. It then follows only that name until the current type lacks it. Example:
    /// A(InnerCommand) -&gt; B(InnerCommand) -&gt; C returns C, but A(InnerCommand) -&gt; B(Inner)
    /// -&gt; C stops at B.
    /// </summary>
    public static DbCommand UnwrapCommand(DbCommand command)
    {
        var innerProperty = command.GetType().GetPropertyCore("InnerCommand");
        if (innerProperty != null) {
            while (innerProperty != null) {
                command = (DbCommand)innerProperty.GetValue(command);
                innerProperty = command.GetType().GetPropertyCore("InnerCommand");
            }
        } else {
            innerProperty = command.GetType().GetPropertyCore("Inner");
            while (innerProperty != null) {
                command = (DbCommand)innerProperty.GetValue(command);
                innerProperty = command.GetType().GetPropertyCore("Inner");
            }
        }

        return command;
    }

    public static void SetIndexName(DbCommand command, string indexName)
    {
        if (setIndexNameAction == null) {
            var sqlCeCommandType = AssemblyLoader.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeCommand");

            // IndexName is looked up on the runtime type of the first command passed, and the
            // compiled delegate is reused for every later command.
            var indexNameProperty = command.GetType().GetPropertyCore("IndexName");
            var commandParam = Expression.Parameter(typeof(DbCommand));
            var convertedCommand = Expression.Convert(commandParam, sqlCeCommandType);
            var indexNameParam = Expression.Parameter(typeof(string));

            var body = Expression.Assign(Expression.Property(convertedCommand, indexNameProperty), indexNameParam);
            setIndexNameAction = Expression.Lambda<Action<DbCommand, string>>(body, commandParam, indexNameParam).Compile();
        }
        setIndexNameAction(command, indexName);
    }
    
    public static DbDataReader ExecuteResultSetFast(DbCommand command, int options)
    {
        if (executeResultSetFunc == null) {
            var assembly = AssemblyLoader.GetSqlServerCeAssembly();
            var sqlCeCommandType = assembly.GetType("System.Data.SqlServerCe.SqlCeCommand");
            var resultSetOptionsType = assembly.GetType("System.Data.SqlServerCe.ResultSetOptions");

            var executeMethod = command.GetType().GetMethodCore("ExecuteResultSet", new[] { resultSetOptionsType });
            var commandParam = Expression.Parameter(typeof(DbCommand));
            var convertedCommand = Expression.Convert(commandParam, sqlCeCommandType);
            var optionsParam = Expression.Parameter(typeof(int));
            // ResultSetOptions is an enum in the provider assembly, so the raw int flags are
            // converted to it inside the expression rather than by the caller.
            var convertedOptions = Expression.Convert(optionsParam, resultSetOptionsType);

            executeResultSetFunc = Expression.Lambda<Func<DbCommand, int, DbDataReader>>(Expression.Call(convertedCommand, executeMethod, convertedOptions), commandParam, optionsParam).Compile();
        }
        return executeResultSetFunc(command, options);
    }
}
