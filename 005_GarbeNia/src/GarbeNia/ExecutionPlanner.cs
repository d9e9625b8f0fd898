/*
 * Creates a BulkOperationPlanner for one bulk operation and returns the list of contexts it
 * produces. Bulk copy, parallel execution and the resolution check are all switched off. Temporary
 * tables use HashGuid naming when the destination is on SQL Azure, when temp tables are requested,
 * or when encrypted columns are present without tempdb use; otherwise they use Guid naming.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.Caching;
using System.Transactions;
using System.Xml.Serialization;


#pragma warning disable 612, 618

namespace GarbeNia
{
    internal class ExecutionPlanner
    {
        public virtual List<BulkOperationContext> Execute(BulkOperation bulkOperation)
        {
            var planner
                = new BulkOperationPlanner
                      {
                          operation = bulkOperation,
                          BulkCopyDisabled = true,
                          ParallelDisabled = true,
                          SkipResolutionCheck = true,

                          TemporaryTableNaming =
                              (bulkOperation.Context.Table.IsSqlAzure || bulkOperation.UseTempTables ||
                               (bulkOperation.HasColumnEncrypted && !bulkOperation.UseTempDbForColumnEncrypted)
                                  ? TemporaryTableNameGenerationType.HashGuid
                                  : TemporaryTableNameGenerationType.Guid)
                      };

            return planner.Execute();
        }
    }
}
