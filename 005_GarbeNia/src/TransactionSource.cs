using System.Data;
using System.Data.Common;

/// <summary>
/// Opens the internal transaction a bulk operation runs in.
/// </summary>
internal static class TransactionSource
{
    /// <summary>Begins a transaction on the connection, at the isolation level asked for, or the provider's default.</summary>
    public static DbTransaction BeginTransaction(DbConnection connection, IsolationLevel? isolationLevel)
    {
        return isolationLevel.HasValue ? connection.BeginTransaction(isolationLevel.Value) : connection.BeginTransaction();
    }
}
