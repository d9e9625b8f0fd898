/// <summary>
/// A bulk command builder whose parameter values are set through SetMySqlConnectorDbType.
/// </summary>
internal class ParameterBinder : BulkCommandBuilder2
{
    public ParameterBinder()
    {
        ParameterValueSetter = ProviderParameterSetters.SetMySqlConnectorDbType;
    }
}
