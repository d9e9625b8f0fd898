namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DisablePrimaryKeyNullCheck until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DisablePrimaryKeyNullCheckBinder
    {
        internal bool DisablePrimaryKeyNullCheck2;

        internal void ApplyDisablePrimaryKeyNullCheck(BulkOperation bulkOperation)
        {
            bulkOperation.DisablePrimaryKeyNullCheck = DisablePrimaryKeyNullCheck2;
        }
    }
}
