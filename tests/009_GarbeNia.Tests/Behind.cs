using System.Data.Entity;
using GarbeNia;

/// <summary>
/// The jobs begun behind the licence check (PLAN.md "Licence checks"): an operation whose bulk
/// actions run BulkOperation.Execute's preparation and run without the check between them, handed to
/// the same DbContext layer the public entries use.
/// </summary>
internal class Behind<T> : BulkOperation<T> where T : class
{
    public Behind(DbContext context)
    {
        Connection = context.Database.Connection;
    }

    public override void BulkInsert() { Start(BulkOperationActionType.Insert); }

    public override void BulkUpdate() { Start(BulkOperationActionType.Update); }

    public override void BulkDelete() { Start(BulkOperationActionType.Delete); }

    public override void BulkMerge() { Start(BulkOperationActionType.Merge); }

    public override void BulkSynchronize() { Start(BulkOperationActionType.Synchronize); }

    private void Start(BulkOperationActionType action)
    {
        ActionType = action;
        if (Prepare())
        {
            Run();
        }
    }
}
