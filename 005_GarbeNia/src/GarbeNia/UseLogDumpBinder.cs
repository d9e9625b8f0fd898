namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UseLogDump until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UseLogDumpBinder
    {
        internal bool UseLogDump2;

        internal void ApplyUseLogDump(BulkOperation bulkOperation)
        {
            bulkOperation.UseLogDump = UseLogDump2;
        }
    }
}
