namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UseStopwatchForSqlExecutingTime until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class StopwatchFlagState
    {
        internal bool UseStopwatchForSqlExecutingTime2;

        internal void ApplyUseStopwatchForSqlExecutingTime(BulkOperation bulkOperation)
        {
            bulkOperation.UseStopwatchForSqlExecutingTime = UseStopwatchForSqlExecutingTime2;
        }
    }
}
