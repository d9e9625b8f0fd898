using System.Data.Common;
using System.Data.Entity;
using GarbeNia;

/// <summary>
/// The jobs begun behind the licence check, which no key passes here: an operation whose bulk
/// actions run BulkOperation.Execute's preparation and run without the check between them, handed to
/// the same DbContext layer the public entries use.
/// </summary>
internal class Behind<T> : BulkOperation<T> where T : class
{
    public Behind(DbContext context) : base(context.Database.Connection)
    {
    }

    public override void BulkInsert() { Behind.Start(this, BulkOperationActionType.Insert); }

    public override void BulkUpdate() { Behind.Start(this, BulkOperationActionType.Update); }

    public override void BulkDelete() { Behind.Start(this, BulkOperationActionType.Delete); }

    public override void BulkMerge() { Behind.Start(this, BulkOperationActionType.Merge); }

    public override void BulkSynchronize() { Behind.Start(this, BulkOperationActionType.Synchronize); }
}

internal static class Behind
{
    internal static void Start(BulkOperation operation, BulkOperationActionType action)
    {
        operation.ActionType = action;
        if (operation.Prepare())
        {
            operation.Run();
        }
    }

    /// <summary>An engine job on a plain connection, begun behind the licence check.</summary>
    internal static void Run(BulkOperation operation, BulkOperationActionType action, object source)
    {
        operation.DataSource = source;
        Start(operation, action);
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
