internal class BulkServiceContainer : SqlServerMetadataProvider
{
    /// <summary>
    /// Wires this provider's command executor and planner into the metadata provider.
    /// </summary>
    public BulkServiceContainer()
    {
        ResultWriterInstance = new BulkDbExecutor();
        QueryExecutorInstance = new DefaultBulkContext();
    }
}
