using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using GarbeNia;
using Z.EntityFramework.Extensions; // Not required, added for support the auto-use of extensions.

internal class TempTableSelector
{
    public virtual List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        // All three flags are true here, so this plan turns off direct copy, parallel runs and the
        // temporary table.
        var field = new BatchActionPlanner()
        {
            Operation = bulkOperation,
            DisableDirectCopy = true,
            DisableParallel = true,
            SkipTemporaryTable = true
        };

        // Default naming is used on Azure SQL, when UsePermanentTable is set, or when HasColumnEncrypted is set without
        // UseTempDbForColumnEncrypted; otherwise temporary tables go to TempDb.
        field.NameGenerationType = bulkOperation.Context.InformationSchemaTable.IsSqlAzure || bulkOperation.UsePermanentTable || (bulkOperation.HasColumnEncrypted && !bulkOperation.UseTempDbForColumnEncrypted) ? TemporaryTableNameGenerationType.Guid : TemporaryTableNameGenerationType.HashGuid;

        return field.Execute();
    }
}
