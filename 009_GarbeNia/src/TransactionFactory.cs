using System.Data;
using System.Data.Common;

/// <summary>
/// Starts the transactions an operation owns: at its isolation level when one is set, else at the
/// provider's default.
/// </summary>
internal static class TransactionFactory
{
    public static DbTransaction BeginTransaction(DbConnection connection, IsolationLevel? isolationLevel)
    {
        return isolationLevel.HasValue ? connection.BeginTransaction(isolationLevel.Value) : connection.BeginTransaction();
    }
}
