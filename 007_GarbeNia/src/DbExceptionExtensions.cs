/*
 * Decides whether a database exception is transient. A SQL exception's error number goes to the
 * delegate set on BulkOperationManager when there is one, or else to a fixed list of numbers; any
 * other exception is not transient.
 */
using GarbeNia.Internal;

using System.Data.Common;

internal static class DbExceptionExtensions
{
    public static bool IsTransientDbError(this DbException ex)
    {
        var isTransient = false;
        if (ex.IsSqlException())
        {
            var innerException = ex.GetSqlErrorNumber();

            // Copying the shared delegate into a local means the same value is null-checked and
            // then invoked.
            var tmpIsTransientError = GarbeNia.BulkOperationManager.TmpIsTransientError;
            if (tmpIsTransientError != null)
            {
                isTransient = tmpIsTransientError(ex, innerException);
            }
            else
            {
                // Numbers not listed leave the result false; for example, 1205 returns false.
                switch (innerException)
                {
                    case 4060://Cannot open database
                    case 10928://Resource limit reached
                    case 10929://Database is too busy
                    case 40197://Error processing your request
                    case 40501://Service currently busy
                    case 40613://Database not available
                        isTransient = true;
                        break;
                }
            }
        }

        return isTransient;

    }
}
