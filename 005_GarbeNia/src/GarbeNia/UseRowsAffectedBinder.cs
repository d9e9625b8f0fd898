namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UseRowsAffected until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UseRowsAffectedBinder
    {
        internal bool UseRowsAffected2;

        internal void ApplyUseRowsAffected(BulkOperation bulkOperation)
        {
            bulkOperation.UseRowsAffected = UseRowsAffected2;
        }
    }
}
