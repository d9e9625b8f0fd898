namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.DataSource until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class DataSourceBinder
    {
        internal object DataSource2;

        internal void ApplyDataSource(BulkOperation bulkOperation)
        {
            bulkOperation.DataSource = DataSource2;
        }
    }
}
