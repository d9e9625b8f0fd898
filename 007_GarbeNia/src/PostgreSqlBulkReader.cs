using System.Collections.Generic;
using GarbeNia;

/// <summary>Plans the actions of a PostgreSQL operation: binary copy into a temporary table is allowed, and parallel batches.</summary>
internal class PostgreSqlBulkReader
{
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        return new BulkExecution { Operation = bulkOperation, BulkCopyAllowed = false, ParallelEnabled = true, ResolutionCheckEnabled = false }.Execute();
    }
}
