/*
 * Decides whether a database exception is transient from its SQL error number. A hook on the bulk
 * operation manager can replace the built-in list of codes.
 */
using System.Data.Common;
using GarbeNia.Internal;

internal static class DbExceptionExtensions
{
    public static bool IsTransientError(this DbException exception)
    {
        bool isTransient = false;

        // An exception that is not a SQL exception is never treated as transient here.
        if (CoreExtensions.IsSqlException(exception))
        {
            var errorNumber = CoreExtensions.GetSqlErrorNumber(exception);

            // When the hook is set, it alone decides and the code list below is not consulted. The
            // hook receives both the exception and the error number taken from it.
            if (GarbeNia.BulkOperationManager.TmpIsTransientError != null)
            {
                isTransient = GarbeNia.BulkOperationManager.TmpIsTransientError(exception, errorNumber);
            }
            else
            {
                switch (errorNumber)
                {
                    case 4060:
                    case 40501:
                    case 40197:
                    case 10928:
                    case 10929:
                    case 40613:
                        isTransient = true;
                        break;
                }
            }

        }
        return isTransient;
    }
}
