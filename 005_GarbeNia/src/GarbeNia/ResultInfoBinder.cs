namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ResultInfo until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ResultInfoBinder
    {
        internal ResultInfo ResultInfo2;

        internal void ApplyResultInfo(BulkOperation bulkOperation)
        {
            bulkOperation.ResultInfo = ResultInfo2;
        }
    }
}
