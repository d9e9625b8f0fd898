namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ParallelBatchByTask until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class BatchByTaskState
    {
        internal int ParallelBatchByTask2;

        internal void ApplyParallelBatchByTask(BulkOperation bulkOperation)
        {
            bulkOperation.ParallelBatchByTask = ParallelBatchByTask2;
        }
    }
}
