/// <summary>
/// Hands a bulk operation to a planner with bulk copy on, parallelism off and the resolution check
/// skipped, returning its contexts.
/// </summary>
internal class BulkOperationExecutor
{
  public virtual System.Collections.Generic.List<BulkOperationContext> Execute(GarbeNia.BulkOperation bulkOperation)
  {
    var executeLocal = new BulkOperationPlanner()
    {
      operation = bulkOperation,
      BulkCopyDisabled = false,
      ParallelDisabled = true,
      SkipResolutionCheck = true
    };
    return executeLocal.Execute();
  }
}
