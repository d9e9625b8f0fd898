namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UseCompile until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class CompileState
    {
        internal bool UseCompile2;

        internal void ApplyUseCompile(BulkOperation bulkOperation)
        {
            bulkOperation.UseCompile = UseCompile2;
        }
    }
}
