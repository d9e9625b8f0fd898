namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.MergeStagingTableFilterFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class MergeStagingFilterClosure
    {
        internal string MergeStagingTableFilterFormula2;

        internal void ApplyMergeStagingTableFilterFormula(BulkOperation bulkOperation)
        {
            bulkOperation.MergeStagingTableFilterFormula = MergeStagingTableFilterFormula2;
        }
    }
}
