/// <summary>
/// Configures the base bulk command builder with SetOracleManagedDbType as its parameter setter, a
/// colon parameter prefix and a fixed IsUpdatedDbType.
/// </summary>
internal class OracleParameterBinder : OracleBulkCommandBuilder
{
    public OracleParameterBinder()
    {
        ParameterValueSetter = ProviderParameterBinders.SetOracleManagedDbType;
        ParameterPrefix2 = ":";
        IsUpdatedDbType = 112;
    }
}
