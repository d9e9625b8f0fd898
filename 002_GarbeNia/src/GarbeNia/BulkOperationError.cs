namespace GarbeNia
{
    /// <summary>A row that failed while the operation retried rows one by one, with its error.</summary>
    public class BulkOperationError
    {
        public Exception Exception { get; set; }

        public object Record { get; set; }
    }
}
