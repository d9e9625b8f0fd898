namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UpdateMatchedAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UpdateMatchedAndClosure
    {
        internal string UpdateMatchedAndFormula2;

        internal void ApplyUpdateMatchedAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.UpdateMatchedAndFormula = UpdateMatchedAndFormula2;
        }
    }
}
