using GarbeNia;

/// <summary>What the SQL Server merge statement of an action holds.</summary>
internal static class TableHelper
{
    /// <summary>The statement has a WHEN MATCHED branch unless the action ignores its update.</summary>
    internal static bool HasMatchedStatement(BulkContext context)
    {
        var operation = context.Operation;

        if (operation.ActionType == BulkOperationActionType.Merge && operation.IgnoreOnMergeUpdate)
        {
            return false;
        }

        return !(operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreUpdate);
    }
}
