namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DisableInformationSchemaCache until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DisableInformationSchemaCacheBinder
    {
        internal bool DisableInformationSchemaCache2;

        internal void ApplyDisableInformationSchemaCache(BulkOperation bulkOperation)
        {
            bulkOperation.DisableInformationSchemaCache = DisableInformationSchemaCache2;
        }
    }
}
