namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DisableDotCheckForEscapeTableName until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DisableDotCheckForEscapeTableNameBinder
    {
        internal bool DisableDotCheckForEscapeTableName2;

        internal void ApplyDisableDotCheckForEscapeTableName(BulkOperation bulkOperation)
        {
            bulkOperation.DisableDotCheckForEscapeTableName = DisableDotCheckForEscapeTableName2;
        }
    }
}
