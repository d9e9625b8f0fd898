/// <summary>
/// Command settings: Devart Oracle parameter setter, no parameter prefix, default type code 19.
/// </summary>
internal class ParameterBinder3 : CommandSettingsStore
{
    public ParameterBinder3()
    {
        ParameterValueSetter = ProviderParameterSetters.SetDevartOracleDbType;
        ParameterPrefix = "";
        DefaultDbTypeValue = 19;
    }
}
