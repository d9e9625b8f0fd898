namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ConnectionString until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ConnectionStringBinder
    {
        internal string ConnectionString2;

        internal void ApplyConnectionString(BulkOperation bulkOperation)
        {
            bulkOperation.ConnectionString = ConnectionString2;
        }
    }
}
