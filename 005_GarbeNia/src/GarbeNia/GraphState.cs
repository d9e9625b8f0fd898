namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.IncludeGraph until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class GraphState
    {
        internal bool IncludeGraph2;

        internal void ApplyIncludeGraph(BulkOperation bulkOperation)
        {
            bulkOperation.IncludeGraph = IncludeGraph2;
        }
    }
}
