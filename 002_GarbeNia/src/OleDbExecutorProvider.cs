/// <summary>
/// Provides a sql server version to manage a <see cref="GarbeNia.BulkOperation"/>.
/// </summary>
internal class OleDbExecutorProvider : SchemaLoader
{
    /// <summary>
    /// Pairs the profiled writer with the default reader.
    /// </summary>
    public OleDbExecutorProvider()
    {
        RowWriter = new OleDbBulkExecutor();
        ActionPlanner = new OleDbExecutorDefaults();
    }
}
