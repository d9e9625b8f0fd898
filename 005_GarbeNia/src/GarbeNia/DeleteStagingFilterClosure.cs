namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DeleteStagingTableFilterFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DeleteStagingFilterClosure
    {
        internal string DeleteStagingTableFilterFormula2;

        internal void ApplyDeleteStagingTableFilterFormula(BulkOperation bulkOperation)
        {
            bulkOperation.DeleteStagingTableFilterFormula = DeleteStagingTableFilterFormula2;
        }
    }
}
