/*
 * Sets SqlBulkCommandExecutor as WriteExecutor and SqlExecutorFactory as ReadExecutor on the
 * SqlServerBulkProvider2 base.
 */
using System.Data.SqlClient;
using GarbeNia.Internal;

internal class SqlProviderFactory : SqlServerBulkProvider2
{
    public SqlProviderFactory()
    {
        this.WriteExecutor = new SqlBulkCommandExecutor();
        this.ReadExecutor = new SqlExecutorFactory();
    }
}
