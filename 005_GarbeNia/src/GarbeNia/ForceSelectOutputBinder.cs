namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ForceSelectOutput until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ForceSelectOutputBinder
    {
        internal bool ForceSelectOutput2;

        internal void ApplyForceSelectOutput(BulkOperation bulkOperation)
        {
            bulkOperation.ForceSelectOutput = ForceSelectOutput2;
        }
    }
}
