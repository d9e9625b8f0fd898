namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.SynchronizeSoftDeleteFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class SynchronizeSoftDeleteClosure
    {
        internal string SynchronizeSoftDeleteFormula2;

        internal void ApplySynchronizeSoftDeleteFormula(BulkOperation bulkOperation)
        {
            bulkOperation.SynchronizeSoftDeleteFormula = SynchronizeSoftDeleteFormula2;
        }
    }
}
