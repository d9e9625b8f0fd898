namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UseLegacyBatchOperation until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class LegacyBatchState
    {
        internal bool UseLegacyBatchOperation2;

        internal void ApplyUseLegacyBatchOperation(BulkOperation bulkOperation)
        {
            bulkOperation.UseLegacyBatchOperation = UseLegacyBatchOperation2;
        }
    }
}
