namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.SynchronizeNotMatchedAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class SynchronizeNotMatchedAndClosure
    {
        internal string SynchronizeNotMatchedAndFormula2;

        internal void ApplySynchronizeNotMatchedAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.SynchronizeNotMatchedAndFormula = SynchronizeNotMatchedAndFormula2;
        }
    }
}
