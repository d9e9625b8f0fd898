/*
 * Sets command-builder defaults: DbType binding, empty parameter prefix, fixed output type.
 */
using GarbeNia;

internal class ParameterConfigurator : BulkCommandBuilder3
{
	public ParameterConfigurator()
	{
		ParameterBinder = ParameterBinding.SetDbType;
		ParameterPrefix = "";
		OutputDbType = 19;
	}
}
