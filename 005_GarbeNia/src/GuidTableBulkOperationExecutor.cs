/// <summary>
/// Runs a bulk operation through a planner with bulk copy and parallelism off, the resolution check
/// kept, table creation skipped and temporary tables named by GUID.
/// </summary>
internal class GuidTableBulkOperationExecutor
{
  public System.Collections.Generic.List<BulkOperationContext> Execute(GarbeNia.BulkOperation bulkOperation)
  {
    var executeLocal = new BulkOperationPlanner()
    {
      operation = bulkOperation,
      BulkCopyDisabled = true,
      ParallelDisabled = true,
      SkipResolutionCheck = false,
      SkipTableCreation = true,
      TemporaryTableNaming = GarbeNia.TemporaryTableNameGenerationType.Guid
    };
    return executeLocal.Execute();
  }
}
