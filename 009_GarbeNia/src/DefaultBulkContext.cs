/// <summary>
/// Pairs DefaultBulkExecutor as Writer with DefaultBulkOptions as Reader on the SQL Server
/// provider.
/// </summary>
internal class DefaultBulkContext : SqlServerBulkProvider2
{
    public DefaultBulkContext()
    {
        Writer = new DefaultBulkExecutor();
        Reader = new DefaultBulkOptions();
    }
}
