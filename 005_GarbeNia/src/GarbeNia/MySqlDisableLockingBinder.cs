namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.MySqlDisableLocking until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class MySqlDisableLockingBinder
    {
        internal bool MySqlDisableLocking2;

        internal void ApplyMySqlDisableLocking(BulkOperation bulkOperation)
        {
            bulkOperation.MySqlDisableLocking = MySqlDisableLocking2;
        }
    }
}
