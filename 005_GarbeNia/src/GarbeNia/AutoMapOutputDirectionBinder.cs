namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.AutoMapOutputDirection until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class AutoMapOutputDirectionBinder
    {
        internal bool AutoMapOutputDirection2;

        internal void ApplyAutoMapOutputDirection(BulkOperation bulkOperation)
        {
            bulkOperation.AutoMapOutputDirection = AutoMapOutputDirection2;
        }
    }
}
