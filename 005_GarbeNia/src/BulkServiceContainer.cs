/// <summary>
/// Installs BulkDbExecutor as the executor and DefaultBulkContext as the planner on construction.
/// </summary>
internal class BulkServiceContainer : SqlServerMetadataProvider
{
    public BulkServiceContainer()
    {
        ExecutorInstance = new BulkDbExecutor();
        PlannerInstance = new DefaultBulkContext();
    }
}
