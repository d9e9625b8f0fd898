using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.IgnoreColumnOutputNames until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class IgnoreColumnOutputNamesBinder
    {
        internal List<string> IgnoreColumnOutputNames2;

        internal void ApplyIgnoreColumnOutputNames(BulkOperation bulkOperation)
        {
            bulkOperation.IgnoreColumnOutputNames = IgnoreColumnOutputNames2;
        }
    }
}
