/// <summary>
/// Pairs SqlBulkExecutor as Writer with SqlBulkOptions as Reader on the SQL Server provider.
/// </summary>
internal class SqlBulkContext : SqlServerBulkProvider2
{
    public SqlBulkContext()
    {
        Writer = new SqlBulkExecutor();
        Reader = new SqlBulkOptions();
    }
}
