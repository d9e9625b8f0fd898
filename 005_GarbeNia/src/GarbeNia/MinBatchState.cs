namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ParallelMinBatch until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class MinBatchState
    {
        internal int ParallelMinBatch2;

        internal void ApplyParallelMinBatch(BulkOperation bulkOperation)
        {
            bulkOperation.ParallelMinBatch = ParallelMinBatch2;
        }
    }
}
