/*
 * Reaches SqlCeCommand members that the base DbCommand lacks, through delegates compiled on first
 * use against the provider assembly loaded at run time. UnwrapCommand peels wrapper commands by
 * following InnerCommand or Inner. The other two methods cast their DbCommand to SqlCeCommand
 * inside the compiled delegate, so a command that is still wrapped fails that cast.
 */
using System;
using System.Data.Common;
using System.Reflection;
using System.Linq.Expressions;
 
internal class SqlCeCommandHelper
{
    private static Action<System.Data.Common.DbCommand, string> indexNameSetter;
    private static Func<System.Data.Common.DbCommand, int, System.Data.Common.DbDataReader> executeResultSet;

    /// <summary>
    /// Uses the same chain rule as connection unwrapping: the outermost command decides whether
    /// InnerCommand or Inner is followed, and a command with neither comes back unchanged.
    /// </summary>
    public static System.Data.Common.DbCommand UnwrapCommand(System.Data.Common.DbCommand command)
    {
        PropertyInfo innerProperty = ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "InnerCommand"); 

        if (innerProperty != null)
        {
            while(innerProperty != null)
            {
                command = (System.Data.Common.DbCommand)innerProperty.GetValue(command, null);
                innerProperty = ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "InnerCommand");
            }
        }
        else
        {
            innerProperty = ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "Inner");

            while(innerProperty != null)
            {
                command = (System.Data.Common.DbCommand)innerProperty.GetValue(command, null);
                innerProperty = ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "Inner");
            }
        }

        return command;
    }

    public static void SetIndexName(System.Data.Common.DbCommand command, string indexName)
    {
        if (indexNameSetter is null)
		{
#region "Property Setter".delegate

			var commandType = ProviderAssemblies.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeCommand");

            // The property is looked up on the runtime type of the first command passed, and the
            // compiled setter reuses it for every later command.
            var indexNameProperty = ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "IndexName");
            // (DbCommand command, string value) => ((SqlCeCommand)command).IndexName = value;
            var commandParameter = Expression.Parameter(typeof(System.Data.Common.DbCommand));
            // The cast lives inside the delegate, so it runs on every call rather than only when
            // the setter is built.
            var convertedCommand = Expression.Convert(commandParameter, commandType);
			var valueParameter = Expression.Parameter(typeof(string));
            indexNameSetter = Expression.Lambda<Action<System.Data.Common.DbCommand, string>>(
                Expression.Assign(
                    Expression.Property(convertedCommand, indexNameProperty), 
                    valueParameter), 
                    new ParameterExpression[] 
                    { 
                        commandParameter, valueParameter 
                    }).Compile();
#endregion
        
		}
		
        indexNameSetter(command, indexName);
    }

    public static System.Data.Common.DbDataReader ExecuteResultSet(System.Data.Common.DbCommand command, int options)
    {
        if (executeResultSet is null)
		{
#region "ExecuteResultSet".delegate
            var assembly = ProviderAssemblies.GetSqlServerCeAssembly();
			var commandType = assembly.GetType("System.Data.SqlServerCe.SqlCeCommand");
			var optionsType = assembly.GetType("System.Data.SqlServerCe.ResultSetOptions");

            // The method is found on the first command's runtime type by its ResultSetOptions
            // parameter and is bound once into the cached delegate.
            var executeMethod = ReflectionHelpers.CoreExtensions.GetMethodCore(command.GetType(), "ExecuteResultSet", new Type[] { optionsType });
			
            // (DbCommand command, int value) => ((SqlCeCommand)command).ExecuteResultSet((ResultSetOptions)value);
            var commandParameter = Expression.Parameter(typeof(System.Data.Common.DbCommand));
            var convertedCommand = Expression.Convert(commandParameter, commandType);
            var optionsParameter = Expression.Parameter(typeof(int));
            // The int is converted to the ResultSetOptions enum, so callers pass the enum's
            // numeric value; flags combined with OR arrive as a single number and are passed
            // through unchanged.
            var convertedOptions = Expression.Convert(optionsParameter, optionsType);
            executeResultSet = Expression.Lambda<Func<System.Data.Common.DbCommand, int, System.Data.Common.DbDataReader>>(
                Expression.Call(convertedCommand, executeMethod, convertedOptions),
                new ParameterExpression[]
                    {
                        commandParameter, optionsParameter
                    }).Compile();
#endregion
			
		}
		return executeResultSet(command, options);
	}
}
