/// <summary>
/// Builds a SchemaLoader that writes rows with BulkCommandExecutor and plans through
/// DefaultBulkContext.
/// </summary>
internal class DefaultExecutorFactory : SchemaLoader
{
    public DefaultExecutorFactory()
    {
        RowWriter = new BulkCommandExecutor();
        ActionPlanner = new DefaultBulkContext();
    }
}
