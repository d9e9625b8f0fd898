namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UsePostgreSqlTimeZone until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UsePostgreSqlTimeZoneBinder
    {
        internal bool UsePostgreSqlTimeZone2;

        internal void ApplyUsePostgreSqlTimeZone(BulkOperation bulkOperation)
        {
            bulkOperation.UsePostgreSqlTimeZone = UsePostgreSqlTimeZone2;
        }
    }
}
