using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal static class DbExceptionExtensions
{
    public static bool IsTransientError(this DbException ex)
    {
        bool isTransient = false;

        // Only SQL Server exceptions are classified; any other provider's exception returns false.
        if (CoreExtensions.IsSqlException(ex))
        {
            int errorNumber = CoreExtensions.GetSqlErrorNumber(ex);

            // A registered delegate fully replaces the built-in list below, so codes that are
            // missing from the delegate are not retried.
            if (BulkOperationManager.TmpIsTransientError != null)
                isTransient = BulkOperationManager.TmpIsTransientError(ex, errorNumber);
            else
                switch (errorNumber)
                {
                    // SQL Server
                    case 4060        : // Cannot open database "{0}" requested by the login. The login failed.
                    case 40197       : // The service has encountered an error processing your request. Please try again.
                    case 40501       : // The service is currently busy. Retry the request after 10 seconds. Code: (reason code to be decoded).
                    // These codes are treated as transient alongside the others, with no separate
                    // handling.
                    case 10928       :
                    case 10929       :
                    case 40613       : // Database XXXX on server YYYY is not currently available. Please retry the connection later. If the problem persists, contact customer support, and provide them the session tracing ID of ZZZZZ.
                        isTransient = true;
                        break;
                }
        }

        return isTransient;
    }
}
