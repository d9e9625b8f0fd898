namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.InsertIfNotExists until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class InsertIfNotExistsBinder
    {
        internal bool InsertIfNotExists2;

        internal void ApplyInsertIfNotExists(BulkOperation bulkOperation)
        {
            bulkOperation.InsertIfNotExists = InsertIfNotExists2;
        }
    }
}
