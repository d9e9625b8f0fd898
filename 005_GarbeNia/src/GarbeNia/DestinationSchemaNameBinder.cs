namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DestinationSchemaName until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DestinationSchemaNameBinder
    {
        internal string DestinationSchemaName2;

        internal void ApplyDestinationSchemaName(BulkOperation bulkOperation)
        {
            bulkOperation.DestinationSchemaName = DestinationSchemaName2;
        }
    }
}
