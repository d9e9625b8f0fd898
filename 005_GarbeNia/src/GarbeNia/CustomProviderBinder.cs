namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.CustomProvider until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class CustomProviderBinder
    {
        internal CustomProvider CustomProvider2;

        internal void ApplyCustomProvider(BulkOperation bulkOperation)
        {
            bulkOperation.CustomProvider = CustomProvider2;
        }
    }
}
