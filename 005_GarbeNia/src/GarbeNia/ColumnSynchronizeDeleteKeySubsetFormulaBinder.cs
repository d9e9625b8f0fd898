namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ColumnSynchronizeDeleteKeySubsetFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ColumnSynchronizeDeleteKeySubsetFormulaBinder
    {
        internal string ColumnSynchronizeDeleteKeySubsetFormula2;

        internal void ApplyColumnSynchronizeDeleteKeySubsetFormula(BulkOperation bulkOperation)
        {
            bulkOperation.ColumnSynchronizeDeleteKeySubsetFormula = ColumnSynchronizeDeleteKeySubsetFormula2;
        }
    }
}
