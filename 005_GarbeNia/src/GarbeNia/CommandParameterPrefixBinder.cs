namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.CommandParameterPrefix until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class CommandParameterPrefixBinder
    {
        internal string CommandParameterPrefix2;

        internal void ApplyCommandParameterPrefix(BulkOperation bulkOperation)
        {
            bulkOperation.CommandParameterPrefix = CommandParameterPrefix2;
        }
    }
}
