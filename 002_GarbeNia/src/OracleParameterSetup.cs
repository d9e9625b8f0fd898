/// <summary>
/// Configures the Oracle SQL builder: Devart type binding, output type 19, no parameter prefix.
/// </summary>
internal class OracleParameterSetup : OracleBulkSqlBuilder
{
    public OracleParameterSetup()
    {
        BindValueAction = ProviderParameterSetters.SetDevartOracleDbType;
        DefaultOutputDbType = 19;
        ParameterPrefix = "";
    }
}
