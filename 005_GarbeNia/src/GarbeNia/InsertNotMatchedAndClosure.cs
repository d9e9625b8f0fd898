namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.InsertNotMatchedAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class InsertNotMatchedAndClosure
    {
        internal string InsertNotMatchedAndFormula2;

        internal void ApplyInsertNotMatchedAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.InsertNotMatchedAndFormula = InsertNotMatchedAndFormula2;
        }
    }
}
