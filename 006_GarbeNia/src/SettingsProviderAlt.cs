/// <summary>
/// The constructor sets the inherited BulkHelper to a new BulkCommandBuilder; everything else comes
/// from OracleActionExecutor.
/// </summary>
internal class SettingsProviderAlt : OracleActionExecutor
{
    public SettingsProviderAlt()
    {
        BulkHelper = new BulkCommandBuilder();
    }
}
