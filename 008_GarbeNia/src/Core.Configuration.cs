/*
 * Classifies a DbException as transient only when it comes from SQL Server; an exception from any
 * other provider yields false.
 */
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal static class TransientErrorDetector
{
    public static bool IsTransientError(this DbException ex)
    {
        bool result = false;
        if (CoreExtensions.IsSqlServerException(ex))
        { 
            int number = CoreExtensions.GetSqlServerErrorNumber(ex);
            // A hook set on BulkOperationManager replaces the built-in list of six error numbers
            // entirely.
            if (BulkOperationManager.TmpIsTransientError != null)
            { result = BulkOperationManager.TmpIsTransientError(ex, number); }
            else
            { result = (number == 4060 || number == 10928 || number == 10929 || number == 40197 || number == 40501 || number == 40613); }
        }

        return result;
    }
}
