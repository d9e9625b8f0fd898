namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.Resolution until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ResolutionBinder
    {
        internal ResolutionType Resolution2;

        internal void ApplyResolution(BulkOperation bulkOperation)
        {
            bulkOperation.Resolution = Resolution2;
        }
    }
}
