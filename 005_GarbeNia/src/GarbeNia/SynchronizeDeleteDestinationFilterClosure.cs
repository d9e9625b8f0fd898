namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.SynchronizeDeleteDestinationTableFilterFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class SynchronizeDeleteDestinationFilterClosure
    {
        internal string SynchronizeDeleteDestinationTableFilterFormula2;

        internal void ApplySynchronizeDeleteDestinationTableFilterFormula(BulkOperation bulkOperation)
        {
            bulkOperation.SynchronizeDeleteDestinationTableFilterFormula = SynchronizeDeleteDestinationTableFilterFormula2;
        }
    }
}
