namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DisableColumnPrimaryKeyAutoInput until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DisableColumnPrimaryKeyAutoInputBinder
    {
        internal bool DisableColumnPrimaryKeyAutoInput2;

        internal void ApplyDisableColumnPrimaryKeyAutoInput(BulkOperation bulkOperation)
        {
            bulkOperation.DisableColumnPrimaryKeyAutoInput = DisableColumnPrimaryKeyAutoInput2;
        }
    }
}
