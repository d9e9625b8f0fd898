namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DestinationTableName until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DestinationTableNameBinder
    {
        internal string DestinationTableName2;

        internal void ApplyDestinationTableName(BulkOperation bulkOperation)
        {
            bulkOperation.DestinationTableName = DestinationTableName2;
        }
    }
}
