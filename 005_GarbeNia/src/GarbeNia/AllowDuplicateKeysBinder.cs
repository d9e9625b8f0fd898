namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.AllowDuplicateKeys until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class AllowDuplicateKeysBinder
    {
        internal bool AllowDuplicateKeys2;

        internal void ApplyAllowDuplicateKeys(BulkOperation bulkOperation)
        {
            bulkOperation.AllowDuplicateKeys = AllowDuplicateKeys2;
        }
    }
}
