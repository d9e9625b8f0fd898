namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.SynchronizeMatchedAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class SynchronizeMatchedAndClosure
    {
        internal string SynchronizeMatchedAndFormula2;

        internal void ApplySynchronizeMatchedAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.SynchronizeMatchedAndFormula = SynchronizeMatchedAndFormula2;
        }
    }
}
