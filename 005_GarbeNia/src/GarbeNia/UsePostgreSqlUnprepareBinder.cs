namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UsePostgreSqlUnprepare until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UsePostgreSqlUnprepareBinder
    {
        internal bool UsePostgreSqlUnprepare2;

        internal void ApplyUsePostgreSqlUnprepare(BulkOperation bulkOperation)
        {
            bulkOperation.UsePostgreSqlUnprepare = UsePostgreSqlUnprepare2;
        }
    }
}
