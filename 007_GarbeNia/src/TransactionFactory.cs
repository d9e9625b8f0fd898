using System.Data;
using System.Data.Common;

/// <summary>Begins the transaction an operation runs its actions in.</summary>
internal static class TransactionFactory
{
    /// <summary>A transaction at the given isolation level, or at the connection's default without one.</summary>
    internal static DbTransaction BeginTransaction(DbConnection connection, IsolationLevel? isolationLevel)
    {
        return isolationLevel.HasValue ? connection.BeginTransaction(isolationLevel.Value) : connection.BeginTransaction();
    }
}
