namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.MergePrimaryKeyAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class MergePrimaryKeyAndClosure
    {
        internal string MergePrimaryKeyAndFormula2;

        internal void ApplyMergePrimaryKeyAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.MergePrimaryKeyAndFormula = MergePrimaryKeyAndFormula2;
        }
    }
}
