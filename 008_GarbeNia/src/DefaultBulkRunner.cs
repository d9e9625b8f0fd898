/*
 * Builds a BulkOperationPlanner for the given operation with no bulk copy, parallelism allowed and
 * no working-table resolution, then returns its BulkContext list. MySqlConnectionDialect uses this
 * runner to get its column mappings.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Metadata.Edm;
using System.Data.Objects;

internal class DefaultBulkRunner
{
    public List<BulkContext> Execute(BulkOperation bulkOperation)
    {
        var bco = new BulkOperationPlanner()
        {
            Operation = bulkOperation,
            bulkCopyRequested = false,
            parallelAllowed = true,
            resolveWorkingTable = false
        };

        return bco.Execute();
    }
}
