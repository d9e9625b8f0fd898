/// <summary>
/// When constructed, assigns a SettingsProviderAlt as Executor and a SettingsProviderAltTwo as
/// Factory.
/// </summary>
internal class SettingsCompositeAlt : OracleBulkSchemaReader
{
    public SettingsCompositeAlt()
    {
        Executor = new SettingsProviderAlt();
        Factory = new SettingsProviderAltTwo();
    }
}
