using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    public class EntityBulkOperationOptions<T> : BulkOperationOptions<T> where T : class
    {
        /// <summary>   Gets or sets the Data Table Batch Size. </summary>
        /// <value> The data table batch size. </value>
        public int DataTableBatchSize
        {
            get { return dataTableBatchSize; }
            set
            {
                dataTableBatchSize = value;
                // Each set queues another action, so setting twice applies both values in order;
                // the last one wins. The cast assumes the operation is an EntityBulkOperation<T>.
                PostOperationActions.Add(bulkOperation => ((EntityBulkOperation<T>)(object)bulkOperation).DataTableBatchSize = value);
            }
        }
        internal int dataTableBatchSize;
    }
}
