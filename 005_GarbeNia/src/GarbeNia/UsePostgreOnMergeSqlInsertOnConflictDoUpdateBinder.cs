namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UsePostgreOnMergeSqlInsertOnConflictDoUpdate until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UsePostgreOnMergeSqlInsertOnConflictDoUpdateBinder
    {
        internal bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate2;

        internal void ApplyUsePostgreOnMergeSqlInsertOnConflictDoUpdate(BulkOperation bulkOperation)
        {
            bulkOperation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = UsePostgreOnMergeSqlInsertOnConflictDoUpdate2;
        }
    }
}
