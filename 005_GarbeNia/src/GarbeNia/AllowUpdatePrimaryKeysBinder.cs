namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.AllowUpdatePrimaryKeys until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class AllowUpdatePrimaryKeysBinder
    {
        internal bool AllowUpdatePrimaryKeys2;

        internal void ApplyAllowUpdatePrimaryKeys(BulkOperation bulkOperation)
        {
            bulkOperation.AllowUpdatePrimaryKeys = AllowUpdatePrimaryKeys2;
        }
    }
}
