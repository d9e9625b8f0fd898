namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.SynchronizePrimaryKeyAndFormulaMerge until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class SynchronizePrimaryKeyAndFormulaMergeBinder
    {
        internal string SynchronizePrimaryKeyAndFormulaMerge2;

        internal void ApplySynchronizePrimaryKeyAndFormulaMerge(BulkOperation bulkOperation)
        {
            bulkOperation.SynchronizePrimaryKeyAndFormulaMerge = SynchronizePrimaryKeyAndFormulaMerge2;
        }
    }
}
