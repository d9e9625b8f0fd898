namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.MergeNotMatchedAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class MergeNotMatchedAndClosure
    {
        internal string MergeNotMatchedAndFormula2;

        internal void ApplyMergeNotMatchedAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.MergeNotMatchedAndFormula = MergeNotMatchedAndFormula2;
        }
    }
}
