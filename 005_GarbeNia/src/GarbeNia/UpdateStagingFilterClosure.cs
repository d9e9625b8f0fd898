namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UpdateStagingTableFilterFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UpdateStagingFilterClosure
    {
        internal string UpdateStagingTableFilterFormula2;

        internal void ApplyUpdateStagingTableFilterFormula(BulkOperation bulkOperation)
        {
            bulkOperation.UpdateStagingTableFilterFormula = UpdateStagingTableFilterFormula2;
        }
    }
}
