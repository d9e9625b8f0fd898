namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.SynchronizePrimaryKeyAndFormulaDelete until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class SynchronizePrimaryKeyAndFormulaDeleteBinder
    {
        internal string SynchronizePrimaryKeyAndFormulaDelete2;

        internal void ApplySynchronizePrimaryKeyAndFormulaDelete(BulkOperation bulkOperation)
        {
            bulkOperation.SynchronizePrimaryKeyAndFormulaDelete = SynchronizePrimaryKeyAndFormulaDelete2;
        }
    }
}
