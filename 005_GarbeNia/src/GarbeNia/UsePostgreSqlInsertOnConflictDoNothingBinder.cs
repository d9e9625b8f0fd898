namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UsePostgreSqlInsertOnConflictDoNothing until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UsePostgreSqlInsertOnConflictDoNothingBinder
    {
        internal bool UsePostgreSqlInsertOnConflictDoNothing2;

        internal void ApplyUsePostgreSqlInsertOnConflictDoNothing(BulkOperation bulkOperation)
        {
            bulkOperation.UsePostgreSqlInsertOnConflictDoNothing = UsePostgreSqlInsertOnConflictDoNothing2;
        }
    }
}
