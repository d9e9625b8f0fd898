namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.MergeMatchedAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class MergeMatchedAndClosure
    {
        internal string MergeMatchedAndFormula2;

        internal void ApplyMergeMatchedAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.MergeMatchedAndFormula = MergeMatchedAndFormula2;
        }
    }
}
