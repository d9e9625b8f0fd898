/// <summary>
/// Provides the MySql executors to manage a <see cref="GarbeNia.BulkOperation"/>.
/// </summary>
internal class SqlExecutorProvider : MySqlSchemaProvider
{
    /// <summary>
    /// Pairs the MySql writer with the reader so one provider serves both directions.
    /// </summary>
    public SqlExecutorProvider()
    {
        EntityWriter = new BulkSqlExecutor();
        ActionPlanner = new SqlOptions();
    }
}
