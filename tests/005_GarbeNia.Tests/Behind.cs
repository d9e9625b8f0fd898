using System.Data.Common;
using GarbeNia;

/// <summary>
/// The jobs as BulkOperation.Execute runs them, begun behind its licence check: the same
/// preparation, then the same run, without the check between them.
/// </summary>
internal static class Behind
{
    internal static void Run(BulkOperation operation, BulkOperationActionType action, object source)
    {
        operation.DataSource = source;
        operation.Action = action;
        if (operation.PrepareOperation(true))
        {
            operation.RunOperation();
        }
    }

    internal static object Scalar(DbConnection connection, string sql)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            return command.ExecuteScalar();
        }
    }

    internal static void Execute(DbConnection connection, string sql)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}

public class Order
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int Quantity { get; set; }
}
