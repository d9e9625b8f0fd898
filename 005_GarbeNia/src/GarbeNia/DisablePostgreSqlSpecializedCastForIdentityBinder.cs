namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DisablePostgreSqlSpecializedCastForIdentity until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DisablePostgreSqlSpecializedCastForIdentityBinder
    {
        internal bool DisablePostgreSqlSpecializedCastForIdentity2;

        internal void ApplyDisablePostgreSqlSpecializedCastForIdentity(BulkOperation bulkOperation)
        {
            bulkOperation.DisablePostgreSqlSpecializedCastForIdentity = DisablePostgreSqlSpecializedCastForIdentity2;
        }
    }
}
