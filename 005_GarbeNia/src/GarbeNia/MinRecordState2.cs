namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ParallelMinRecord until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class MinRecordState2
    {
        internal int ParallelMinRecord2;

        internal void ApplyParallelMinRecord(BulkOperation bulkOperation)
        {
            bulkOperation.ParallelMinRecord = ParallelMinRecord2;
        }
    }
}
