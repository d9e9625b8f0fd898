namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ForceRowsAffectedValidation until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ForceRowsAffectedClosure
    {
        internal bool ForceRowsAffectedValidation2;

        internal void ApplyForceRowsAffectedValidation(BulkOperation bulkOperation)
        {
            bulkOperation.ForceRowsAffectedValidation = ForceRowsAffectedValidation2;
        }
    }
}
