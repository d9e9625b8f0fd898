/// <summary>
/// When constructed, wires a SqlServerBulkWriter in as ActionExecutor and a SqlServerBulkHelper in
/// as ActionFactory.
/// </summary>
internal class SqlServerBulkContext : SqlServerBulkProvider2
{
    public SqlServerBulkContext()
    {
        ActionExecutor = new SqlServerBulkWriter();
        ActionFactory = new SqlServerBulkHelper();
    }
}
