namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.Debug1 until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DebugEnabledBinder
    {
        internal bool DebugEnabled;

        internal void ApplyDebugEnabled(BulkOperation bulkOperation)
        {
            bulkOperation.Debug1 = DebugEnabled;
        }
    }
}
