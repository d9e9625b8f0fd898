namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.InsertPrimaryKeyAndFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class InsertPrimaryKeyAndClosure
    {
        internal string InsertPrimaryKeyAndFormula2;

        internal void ApplyInsertPrimaryKeyAndFormula(BulkOperation bulkOperation)
        {
            bulkOperation.InsertPrimaryKeyAndFormula = InsertPrimaryKeyAndFormula2;
        }
    }
}
