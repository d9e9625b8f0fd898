namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UsePostgreSqlInsertOverridingSystemValue until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UsePostgreSqlInsertOverridingSystemValueBinder
    {
        internal bool UsePostgreSqlInsertOverridingSystemValue2;

        internal void ApplyUsePostgreSqlInsertOverridingSystemValue(BulkOperation bulkOperation)
        {
            bulkOperation.UsePostgreSqlInsertOverridingSystemValue = UsePostgreSqlInsertOverridingSystemValue2;
        }
    }
}
