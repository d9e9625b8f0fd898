using System.Data.Common;
using System.Transactions;
using GarbeNia;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions;

internal static class TransientErrorExtensions
{
    public static bool IsTransientError(this DbException exception)
    {
        var isTransient = false;
        // Only a recognised database exception yields an error code; anything else is reported as
        // not transient.
        if(exception.IsDbException())
        {
            var code = exception.GetDbErrorCode();
            // A caller-supplied override replaces the built-in code list entirely, so its answer
            // is returned as is, even for the codes listed below.
            if (BulkOperationManager.TmpIsTransientError != null)
                return BulkOperationManager.TmpIsTransientError(exception, code);

            // Only these six codes count as transient. Every other code, including login or limit
            // errors not listed, is treated as permanent and not retried.
            switch (code)
            {
                case 4060: // Cannot open database "%.*ls" requested by the login. The login failed.
                case 40197: // The service has encountered an error processing your request. Please try again. Error code %d.
                case 40501: // The service is currently busy. Retry the request after 10 seconds. Incident ID: %ls. Code: %d.
                case 40613: // Database '%.*ls' on server '%.*ls' is not currently available. Please retry the connection later. If the problem persists, contact customer support, and provide them the session tracing ID of '%.*ls'.
                case 10928: // Resource ID: %d. The %s limit for the database is %d and has been reached. See 'https://go.microsoft.com/fwlink/?LinkId=267637' for assistance.
                case 10929: // Resource ID: %d. The %s minimum guarantee is %d, maximum limit is %d and the current usage for the database is %d. However, the server is currently too busy to support requests greater than %d for this database. See 'https://go.microsoft.com/fwlink/?LinkId=267637' for assistance. Otherwise, please try again later.
                    isTransient = true;
                    break;

                default:
                    isTransient = false;
                    break;

            }
        }

        return isTransient;
    }

    /// <summary>True for a provider exception that carries an error number (SqlClient's Number).</summary>
    private static bool IsDbException(this DbException exception)
    {
        return exception != null && exception.GetType().GetProperty("Number") != null;
    }

    /// <summary>The provider's error number: SqlClient's Number, else the ErrorCode.</summary>
    private static int GetDbErrorCode(this DbException exception)
    {
        var number = exception.GetType().GetProperty("Number")?.GetValue(exception);
        return number is int value ? value : exception.ErrorCode;
    }
}
