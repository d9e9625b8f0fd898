/// <summary>
/// Sets DefaultQueryOptions as recordWriter and DefaultCommandOptions as recordReader on
/// SchemaProvider.
/// </summary>
internal class DefaultBulkSettings : SchemaProvider
{
    public DefaultBulkSettings()
    {
        recordWriter = new DefaultQueryOptions();
        recordReader = new DefaultCommandOptions();
    }
}
