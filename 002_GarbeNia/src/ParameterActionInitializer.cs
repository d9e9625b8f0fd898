/// <summary>
/// Replaces the base builder's ParameterValueSetter with a provider-specific setter at
/// construction.
/// </summary>
internal class ParameterActionInitializer : BulkCommandBuilder2
{
    public ParameterActionInitializer()
    {
        this.ParameterValueSetter = ProviderParameterSetters.SetDevartMySqlType;
    }
}
