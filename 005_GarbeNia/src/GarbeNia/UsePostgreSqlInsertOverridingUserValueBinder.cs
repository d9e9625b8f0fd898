namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UsePostgreSqlInsertOverridingUserValue until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UsePostgreSqlInsertOverridingUserValueBinder
    {
        internal bool UsePostgreSqlInsertOverridingUserValue2;

        internal void ApplyUsePostgreSqlInsertOverridingUserValue(BulkOperation bulkOperation)
        {
            bulkOperation.UsePostgreSqlInsertOverridingUserValue = UsePostgreSqlInsertOverridingUserValue2;
        }
    }
}
