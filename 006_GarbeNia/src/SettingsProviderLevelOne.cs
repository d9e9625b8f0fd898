/// <summary>
/// The constructor sets the inherited BulkHelper to a new OracleParameterSettings; other behaviour
/// comes from ArrayBindingExecutor.
/// </summary>
internal class SettingsProviderLevelOne : ArrayBindingExecutor
{
    public SettingsProviderLevelOne()
    {
        BulkHelper = new OracleParameterSettings();
    }
}
