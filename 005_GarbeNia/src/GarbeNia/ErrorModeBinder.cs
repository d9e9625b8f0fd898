namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ErrorMode until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ErrorModeBinder
    {
        internal ErrorModeType ErrorMode3;

        internal void ApplyErrorMode(BulkOperation bulkOperation)
        {
            bulkOperation.ErrorMode = ErrorMode3;
        }
    }
}
