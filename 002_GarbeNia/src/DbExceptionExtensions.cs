#region using

using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

#endregion

/// <summary>
///     Extension methods for database exceptions.
/// </summary>
internal static class DbExceptionExtensions
{
    /// <summary>
    /// If it is of error type Transient.
    /// </summary>
    public static bool IsTransientError(this DbException ex)
    {
        // Stays false unless a SQL error number is matched, so non-SQL database exceptions are
        // never treated as transient.
        var transient = false;
        if (CoreExtensions.IsSqlException(ex))
        {
            var errorNumber = CoreExtensions.GetSqlErrorNumber(ex);
            // check if custom implementation is defined
            if (BulkOperationManager.TmpIsTransientError != null)
            {
                // When a custom rule is set, it alone decides and the fixed list below is never
                // consulted.
                transient = BulkOperationManager.TmpIsTransientError(ex, errorNumber);
            }
            else
            {
                switch (errorNumber)
                {
                    case 4060: // Login failure
                    case 40197: // The service has encountered an error 
                    case 40501: // The service is currently busy
                    case 10928: // Resource ID
                    case 10929: // Resource ID
                    case 40613: // Database not currently available
                        transient = true;
                        break;
                    // Any other error number, including duplicates of a failed write, is treated
                    // as permanent and not retried.
                    default:
                        break;
                }
            }
        }

        return transient;
    }
}
