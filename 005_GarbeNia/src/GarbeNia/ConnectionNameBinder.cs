namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ConnectionName until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ConnectionNameBinder
    {
        internal string ConnectionName2;

        internal void ApplyConnectionName(BulkOperation bulkOperation)
        {
            bulkOperation.ConnectionName = ConnectionName2;
        }
    }
}
