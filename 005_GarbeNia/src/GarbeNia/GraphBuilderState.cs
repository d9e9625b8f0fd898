using System;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.IncludeGraphOperationBuilder until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class GraphBuilderState
    {
        internal Action<BulkOperation> IncludeGraphOperationBuilder2;

        internal void ApplyIncludeGraphOperationBuilder(BulkOperation bulkOperation)
        {
            bulkOperation.IncludeGraphOperationBuilder = IncludeGraphOperationBuilder2;
        }
    }
}
