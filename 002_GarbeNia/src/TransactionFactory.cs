/// <summary>Starts the internal transactions of an operation.</summary>
internal static class TransactionFactory
{
    internal static DbTransaction BeginTransaction(DbConnection connection, System.Data.IsolationLevel? isolationLevel)
    {
        return isolationLevel.HasValue ? connection.BeginTransaction(isolationLevel.Value) : connection.BeginTransaction();
    }
}
