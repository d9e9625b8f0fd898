namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.IgnoreOnMergeUpdate until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class IgnoreOnMergeUpdateBinder
    {
        internal bool IgnoreOnMergeUpdate2;

        internal void ApplyIgnoreOnMergeUpdate(BulkOperation bulkOperation)
        {
            bulkOperation.IgnoreOnMergeUpdate = IgnoreOnMergeUpdate2;
        }
    }
}
