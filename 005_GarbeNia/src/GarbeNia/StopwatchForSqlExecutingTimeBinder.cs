using System.Diagnostics;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.StopwatchForSqlExecutingTime until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class StopwatchForSqlExecutingTimeBinder
    {
        internal Stopwatch StopwatchForSqlExecutingTime2;

        internal void ApplyStopwatchForSqlExecutingTime(BulkOperation bulkOperation)
        {
            bulkOperation.StopwatchForSqlExecutingTime = StopwatchForSqlExecutingTime2;
        }
    }
}
