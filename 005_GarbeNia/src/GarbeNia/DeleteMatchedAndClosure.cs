namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DeleteMatchedAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DeleteMatchedAndClosure
    {
        internal string DeleteMatchedAndFormula2;

        internal void ApplyDeleteMatchedAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.DeleteMatchedAndFormula = DeleteMatchedAndFormula2;
        }
    }
}
