/// <summary>
/// When constructed, fills Executor with a SettingsProviderNested and Factory with a
/// SettingsProviderNestedTwo.
/// </summary>
internal class SettingsCompositeNested : OracleReaderExecutor
{
    public SettingsCompositeNested()
    {
        Executor = new SettingsProviderNested();
        Factory = new SettingsProviderNestedTwo();
    }
}
