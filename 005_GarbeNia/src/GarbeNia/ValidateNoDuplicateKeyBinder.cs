namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.ValidateNoDuplicateKey until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class ValidateNoDuplicateKeyBinder
    {
        internal bool ValidateNoDuplicateKey2;

        internal void ApplyValidateNoDuplicateKey(BulkOperation bulkOperation)
        {
            bulkOperation.ValidateNoDuplicateKey = ValidateNoDuplicateKey2;
        }
    }
}
