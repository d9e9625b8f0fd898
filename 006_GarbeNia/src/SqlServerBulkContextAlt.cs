/// <summary>
/// When constructed, wires a SqlServerBulkWriterAlt in as ActionExecutor and a
/// SqlServerBulkHelperAlt in as ActionFactory.
/// </summary>
internal class SqlServerBulkContextAlt : SqlServerBulkProvider2
{
    public SqlServerBulkContextAlt()
    {
        ActionExecutor = new SqlServerBulkWriterAlt();
        ActionFactory = new SqlServerBulkHelperAlt();
    }
}
