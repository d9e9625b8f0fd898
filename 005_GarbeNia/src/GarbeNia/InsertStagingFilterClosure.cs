namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.InsertStagingTableFilterFormula until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class InsertStagingFilterClosure
    {
        internal string InsertStagingTableFilterFormula2;

        internal void ApplyInsertStagingTableFilterFormula(BulkOperation bulkOperation)
        {
            bulkOperation.InsertStagingTableFilterFormula = InsertStagingTableFilterFormula2;
        }
    }
}
