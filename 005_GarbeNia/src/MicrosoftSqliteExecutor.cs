using GarbeNia;

/// <summary>
/// Runs the SQLite batches on Microsoft.Data.Sqlite, which has no data adapter: results are read
/// through data readers (as DbCommandExecutor does) and a connection made from a connection
/// string is a Microsoft.Data.Sqlite one.
/// </summary>
internal class MicrosoftSqliteExecutor : DbCommandExecutor
{
    public MicrosoftSqliteExecutor()
    {
        Statements = new BulkSqlBuilder2();
    }

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new ConnectionInitializer2(context.BulkOperation);
    }
}
