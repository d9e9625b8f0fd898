/// <summary>
/// Has only an empty constructor, so all of its behaviour comes from OracleDefaultMapping.
/// </summary>
internal class SettingsProviderNestedTwo : OracleDefaultMapping
{
    public SettingsProviderNestedTwo()
    {
    }
}
