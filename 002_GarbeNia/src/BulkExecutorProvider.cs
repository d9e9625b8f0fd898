/// <summary>
/// Provides the traced Sql Server executors to manage a <see cref="GarbeNia.BulkOperation"/>.
/// </summary>
internal class BulkExecutorProvider : SchemaLoader
{
    /// <summary>
    /// Pairs the traced writer with the default reader.
    /// </summary>
    public BulkExecutorProvider()
    {
        RowWriter = new BulkQueryExecutor();
        ActionPlanner = new BulkExecutorDefaults();
    }
}
