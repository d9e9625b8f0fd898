namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.TestExecuteAsync until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class TestExecuteAsyncBinder
    {
        internal bool TestExecuteAsync2;

        internal void ApplyTestExecuteAsync(BulkOperation bulkOperation)
        {
            bulkOperation.TestExecuteAsync = TestExecuteAsync2;
        }
    }
}
