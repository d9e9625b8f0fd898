namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.CommandParameterSuffix until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class CommandParameterSuffixBinder
    {
        internal string CommandParameterSuffix2;

        internal void ApplyCommandParameterSuffix(BulkOperation bulkOperation)
        {
            bulkOperation.CommandParameterSuffix = CommandParameterSuffix2;
        }
    }
}
