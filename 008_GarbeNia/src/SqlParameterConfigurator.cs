/// <summary>
/// Sets up the Oracle builder with colon-prefixed parameters and managed-provider type binding.
/// </summary>
internal class SqlParameterConfigurator : OracleBulkCommandBuilder
{
	public SqlParameterConfigurator()
	{
		BindParameterValue = ProviderParameterSetters.SetOracleManagedDbType;
		ParameterPrefix = ":";
		OutputDefaultValue = 112;
	}

}
