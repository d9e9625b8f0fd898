using System;
using System.Text;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.AddLogExecuting until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class AddLogExecutingBinder
    {
        internal Action<object, StringBuilder> AddLogExecuting2;

        internal void ApplyAddLogExecuting(BulkOperation bulkOperation)
        {
            bulkOperation.AddLogExecuting = AddLogExecuting2;
        }
    }
}
