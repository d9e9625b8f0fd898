/*
 * Reaches provider-specific members of a command that is only typed as DbCommand. UnwrapCommand
 * peels wrapper commands off by reading an inner-command property until none is left. The other
 * two methods build expression trees that cast the command to the SqlCeCommand type from
 * AssemblyLoader's assembly, then assign its IndexName or call its ExecuteResultSet. Each compiled
 * delegate is kept in a static field on first use and reused for every later call, whatever
 * command is passed afterwards.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;

internal class CommandAccessors
{
    /// <summary>
    /// Command set property value
    /// </summary>
    private static Action<DbCommand, string> set;

    /// <summary>
    /// Command execute reader with option
    /// </summary>
    private static Func<DbCommand, int, DbDataReader> func;

    /// <summary>
    /// One property name is followed for the whole chain: if the outer command has InnerCommand,
    /// only InnerCommand is followed, otherwise only Inner is. For A.InnerCommand → B.InnerCommand
    /// → C with neither, C is returned; a command with neither property comes back unchanged.
    /// </summary>
    public static DbCommand UnwrapCommand(DbCommand command)
    {
        PropertyInfo property = command.GetType().GetPropertyCore("InnerCommand");

        if (property != null)
        {
            while (property != null)
            {
                command = (DbCommand)property.GetValue(command, null);
                property = command.GetType().GetPropertyCore("InnerCommand");
            }
        }
        else
        {
            property = command.GetType().GetPropertyCore("Inner");
            while (property != null)
            {
                command = (DbCommand)property.GetValue(command, null);
                property = command.GetType().GetPropertyCore("Inner");
            }
        }

        return command;
    }

    public static void SetIndexName(DbCommand instance, string value)
    {
        if (set == null)
        {
            var constructedType = AssemblyLoader.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeCommand");
            var FbCommand_set_IndexName = instance.GetType().GetPropertyCore("IndexName");

            {
                ParameterExpression instancePar = Expression.Parameter(typeof(DbCommand));
                var instanceExpressionCast = Expression.Convert(instancePar, constructedType);
                var valuePar = Expression.Parameter(typeof(string));

                // Compiles (instance, value) => ((SqlCeCommand)instance).IndexName = value; the
                // Convert node throws InvalidCastException at call time if the command is not that
                // type.
                var setLambda = Expression.Lambda<Action<DbCommand, string>>(Expression.Assign(Expression.Property(instanceExpressionCast, FbCommand_set_IndexName), valuePar), instancePar, valuePar);
                set = setLambda.Compile();
            }
        }

        set(instance, value);
    }

    public static DbDataReader ExecuteResultSet(DbCommand instance, int option)
    {
        if (func == null)
        {
            var assembly = AssemblyLoader.GetSqlServerCeAssembly();
            var constructedType = assembly.GetType("System.Data.SqlServerCe.SqlCeCommand");
            var optionType = assembly.GetType("System.Data.SqlServerCe.ResultSetOptions");
            var FbCommand_ExecuteReader_Int = instance.GetType().GetMethodCore("ExecuteResultSet", new[] { optionType });

            {
                ParameterExpression instancePar = Expression.Parameter(typeof(DbCommand));
                var instanceExpressionCast = Expression.Convert(instancePar, constructedType);
                var valuePar = Expression.Parameter(typeof(int));
                // The int is converted to the ResultSetOptions enum inside the tree, so callers
                // pass the numeric enum value and never reference the provider type themselves.
                var valueExpressionCast = Expression.Convert(valuePar, optionType);

                var getLambda = Expression.Lambda<Func<DbCommand, int, DbDataReader>>(Expression.Call(instanceExpressionCast, FbCommand_ExecuteReader_Int, valueExpressionCast), instancePar, valuePar);
                func = getLambda.Compile();
            }
        }

        return func(instance, option);
    }
}
