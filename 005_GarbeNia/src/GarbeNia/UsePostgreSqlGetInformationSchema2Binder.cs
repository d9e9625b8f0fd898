namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UsePostgreSqlGetInformationSchema2 until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class UsePostgreSqlGetInformationSchema2Binder
    {
        internal bool UsePostgreSqlGetInformationSchema22;

        internal void ApplyUsePostgreSqlGetInformationSchema2(BulkOperation bulkOperation)
        {
            bulkOperation.UsePostgreSqlGetInformationSchema2 = UsePostgreSqlGetInformationSchema22;
        }
    }
}
