namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.Provider until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ProviderBinder
    {
        internal ProviderType Provider2;

        internal void ApplyProvider(BulkOperation bulkOperation)
        {
            bulkOperation.Provider = Provider2;
        }
    }
}
