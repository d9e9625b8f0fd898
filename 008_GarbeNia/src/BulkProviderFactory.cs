/*
 * Sets BulkCommandExecutor as WriteExecutor and DefaultExecutorFactory as ReadExecutor on the
 * SqlServerBulkProvider2 base.
 */
using System.Data.SqlClient;
using GarbeNia.Internal;

internal class BulkProviderFactory : SqlServerBulkProvider2
{
    public BulkProviderFactory()
    {
        this.WriteExecutor = new BulkCommandExecutor();
        this.ReadExecutor = new DefaultExecutorFactory();
    }
}
