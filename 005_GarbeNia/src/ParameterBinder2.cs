/// <summary>
/// Configures a command builder with a provider-specific parameter value setter, an empty parameter
/// prefix and IsUpdatedDbType 19.
/// </summary>
internal class ParameterBinder2 : OracleBulkCommandBuilder
{
    public ParameterBinder2()
    {
        this.ParameterValueSetter = ProviderParameterBinders.SetDevartOracleDbType;
        this.ParameterPrefix2 = "";
        this.IsUpdatedDbType = 19;
    }
}
