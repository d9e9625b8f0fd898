/// <summary>
/// The constructor sets BulkHelper to an OracleParameterSettings2; everything else comes from
/// OracleNonQueryExecutor.
/// </summary>
internal class SettingsProviderNested : OracleNonQueryExecutor
{
    public SettingsProviderNested()
    {
        BulkHelper = new OracleParameterSettings2();
    }
}
