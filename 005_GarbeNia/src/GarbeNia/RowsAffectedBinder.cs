namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.RowsAffected until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class RowsAffectedBinder
    {
        internal int RowsAffected2;

        internal void ApplyRowsAffected(BulkOperation bulkOperation)
        {
            bulkOperation.RowsAffected = RowsAffected2;
        }
    }
}
