/// <summary>
/// When constructed, sets Executor to a SettingsProviderLevelOne and Factory to a
/// SettingsProviderLevelTwo.
/// </summary>
internal class SettingsComposite : OracleBulkProvider
{
    public SettingsComposite()
    {
        Executor = new SettingsProviderLevelOne();
        Factory = new SettingsProviderLevelTwo();
    }
}
