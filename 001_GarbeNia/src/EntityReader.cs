using System.Collections.Generic;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>
/// Plans the batches of a PostgreSQL operation: serially (one connection), with a temporary table
/// when the action needs one and a direct copy when it does not.
/// </summary>
internal class EntityReader
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        return new BatchActionPlanner
        {
            Operation = bulkOperation,
            DisableDirectCopy = false,
            DisableParallel = true,
            SkipTemporaryTable = false
        }.Execute();
    }
}
