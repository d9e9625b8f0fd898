using System.Text;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.LogDump until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class LogDumpBinder
    {
        internal StringBuilder LogDump2;

        internal void ApplyLogDump(BulkOperation bulkOperation)
        {
            bulkOperation.LogDump = LogDump2;
        }
    }
}
