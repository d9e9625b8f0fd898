namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.CommandParameterAddRowIndex until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class AddRowIndexState
    {
        internal bool CommandParameterAddRowIndex2;

        internal void ApplyCommandParameterAddRowIndex(BulkOperation bulkOperation)
        {
            bulkOperation.CommandParameterAddRowIndex = CommandParameterAddRowIndex2;
        }
    }
}
