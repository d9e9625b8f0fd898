namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.IgnoreOnMergeInsert until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class IgnoreOnMergeInsertBinder
    {
        internal bool IgnoreOnMergeInsert2;

        internal void ApplyIgnoreOnMergeInsert(BulkOperation bulkOperation)
        {
            bulkOperation.IgnoreOnMergeInsert = IgnoreOnMergeInsert2;
        }
    }
}
