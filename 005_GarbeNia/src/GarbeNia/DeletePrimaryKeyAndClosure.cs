namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DeletePrimaryKeyAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DeletePrimaryKeyAndClosure
    {
        internal string DeletePrimaryKeyAndFormula2;

        internal void ApplyDeletePrimaryKeyAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.DeletePrimaryKeyAndFormula = DeletePrimaryKeyAndFormula2;
        }
    }
}
