namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UseParallel until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ParallelState
    {
        internal bool UseParallel2;

        internal void ApplyUseParallel(BulkOperation bulkOperation)
        {
            bulkOperation.UseParallel = UseParallel2;
        }
    }
}
