namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UpdatePrimaryKeyAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UpdatePrimaryKeyAndClosure
    {
        internal string UpdatePrimaryKeyAndFormula2;

        internal void ApplyUpdatePrimaryKeyAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.UpdatePrimaryKeyAndFormula = UpdatePrimaryKeyAndFormula2;
        }
    }
}
